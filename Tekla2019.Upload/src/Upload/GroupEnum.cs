namespace Tekla2019.Upload
{
    public enum GroupEnum
    {
        General,
        Position,
        Unknown
    }
}
