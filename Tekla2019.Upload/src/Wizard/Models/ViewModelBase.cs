/*
 * Base view model. Subclasses implement Activate, and UpdateUI runs an action synchronously on the
 * given WPF dispatcher through a WinForms MethodInvoker delegate.
 */
using System.Windows.Forms;
using System.Windows.Threading;

namespace Tekla2019.Upload.Wizard.Models
{
    public abstract class ViewModelBase : ObservableObject
    {
        internal abstract void Activate(object dispatcher);

        internal virtual void UpdateUI(Dispatcher dispatcher, System.Action action)
        {
            dispatcher.Invoke(new MethodInvoker(action.Invoke));
        }
    }
}
