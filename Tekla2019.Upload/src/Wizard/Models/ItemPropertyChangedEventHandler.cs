namespace Tekla2019.Upload.Wizard.Models
{
    /// <summary>
    /// Handler shape used with ItemPropertyChangedEventArgs notifications.
    /// </summary>
    public delegate void ItemPropertyChangedEventHandler(object sender, ItemPropertyChangedEventArgs e);
}
