/*
 * Data contract for the saved update-reminder state; NoticeShown is nullable, so a key that is
 * absent stays null rather than false.
 */
using System.Runtime.Serialization;
namespace ALNOTIX
{
    [DataContract]
    internal sealed class UpdateState
    {
        [DataMember(Name="noticeShown")]
        public bool? NoticeShown;
        [DataMember(Name="remindedVersion")]
        public string RemindedVersion;
    }
}
