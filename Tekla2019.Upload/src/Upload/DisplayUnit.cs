namespace Tekla2019.Upload
{
    public enum DisplayUnit
    {
        DUT_MILLIMETERS
    }
}
