namespace TeklaShared.Common.Wpf.CommonWizard
{
    // A non-selectable entry of a wizard combo box; shown through ToString().
    public class Separator<T>
    {
        private readonly T text;

        public Separator(T text)
        {
            this.text = text;
        }

        public override string ToString()
        {
            // A null text gives a null string instead of throwing.
            return text?.ToString();
        }
    }
}
