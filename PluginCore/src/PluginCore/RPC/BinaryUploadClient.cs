namespace PluginCore.RPC
{
    /// <summary>
    /// Uploads file contents into the upload slots of the BIM service.
    /// </summary>
    public class BinaryUploadClient : BaseClient
    {
        public BinaryUploadClient(string serviceUrl) : base(serviceUrl)
        {
        }

        public void Upload(byte[] data, string fileName, string guid)
        {
            // The anonymous member names become the JSON keys, and Newtonsoft writes the byte
            // array as base64.
            Call<object>(nameof(Upload), new { data, fileName, guid });
        }
    }
}
