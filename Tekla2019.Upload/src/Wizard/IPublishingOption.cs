namespace Tekla2019.Upload.Wizard
{
    /// <summary>
    /// Wizard parts that read and write the same export settings object.
    /// </summary>
    public interface IPublishingOption
    {
        PublishingOptions Options { get; set; }
    }
}
