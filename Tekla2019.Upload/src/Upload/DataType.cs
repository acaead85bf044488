namespace Tekla2019.Upload
{
    public enum DataType
    {
        None,
        String,
        Integer,
        Double,
        Boolean
    }
}
