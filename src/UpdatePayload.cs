/*
 * Data contract for the signed update metadata JSON: each field binds to the JSON key named in its
 * attribute. All values stay as strings or a string array, so no version or date is parsed here.
 */
using System.Runtime.Serialization;

namespace ALNOTIX
{
    // 可选更新提示使用的签名元数据。
    [DataContract]
    internal sealed class UpdatePayload
    {
        [DataMember(Name="schema")] public string Schema;
        [DataMember(Name="latest")] public string Latest;
        [DataMember(Name="minSupported")] public string MinSupported;
        [DataMember(Name="forceAfter")] public string ForceAfter;
        [DataMember(Name="publishedAt")] public string PublishedAt;
        [DataMember(Name="downloadPage")] public string DownloadPage;
        [DataMember(Name="forceReason")] public string ForceReason;
        [DataMember(Name="hideBuiltin")] public string[] HideBuiltin;
        [DataMember(Name="signature")] public string Signature;
    }
}
