using System.Runtime.Serialization;

namespace CircuitExport
{
    /// <summary>
    /// Dados da versão publicada: versão mais recente, URL do instalador e notas da versão.
    /// </summary>
    [DataContract]
    public class ReleaseInfo
    {
        [DataMember(Name = "latestVersion")]
        public string LatestVersion { get; set; }

        [DataMember(Name = "downloadUrl")]
        public string DownloadUrl { get; set; }

        [DataMember(Name = "releaseNotes")]
        public string ReleaseNotes { get; set; }
    }
}
