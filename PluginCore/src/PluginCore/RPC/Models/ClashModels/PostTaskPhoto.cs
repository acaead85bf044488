/*
 * Plain data holder for a photo upload: metadata, raw bytes, extension with its dot, and a file
 * name without extension. Its nullable IDs and the storage GUID may be left unset.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PluginCore.RPC.Models.ClashModels
{
    public class PostTaskPhoto
    {
        public List<KeyValueShared> Metadata;
        public byte[] Data;
        public string Extension; // '.png'  '.jpg' ...
        [DataMember(IsRequired = false)] public int? UploadID;
        public int? AreaFileRevisionID;
        public string FileName; // Without extension
        [DataMember(IsRequired = false)] public string BinaryStoreGuid;
    }
}
