/*
 * Base for observable items that carry a Guid field and an abstract Name.
 */
namespace Tekla2019.Upload.Wizard.Models
{
    public abstract class SelectionObject : ObservableObject
    {
        public string Guid;
        public abstract string Name { get; set; }
    }
}
