using Tekla.Structures.Drawing;

namespace Tekla2019.Upload
{
    public interface IExporter
    {
        bool Export(DrawingHandler handler, Drawing drawing, string filepath, SettingFile settingFile);
    }
}
