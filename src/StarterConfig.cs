/*
 * Serializable starter configuration. It holds an enabled flag, a version number, paths for the
 * JRE, the launcher and its per-architecture variants, and the starter itself. It also holds hash
 * strings for the launchers and the JRE.
 */
using System.Runtime.Serialization;

/// <summary>
/// Only members marked DataMember are serialized. Each Name fixes the exact hyphenated key, so
/// renaming a property does not change the stored format.
/// </summary>
[DataContract]
public class StarterConfig
{
    [DataMember(Name = "enabled")]
    public bool Enabled { get; set; }

    [DataMember(Name = "version")]
    public int Version { get; set; }

    [DataMember(Name = "jre-path")]
    public string JrePath { get; set; }

    [DataMember(Name = "launcher-path")]
    public string LauncherPath { get; set; }

    [DataMember(Name = "launcher-path-x64")]
    public string LauncherPathX64 { get; set; }

    [DataMember(Name = "launcher-path-x32")]
    public string LauncherPathX32 { get; set; }

    [DataMember(Name = "starter-path")]
    public string StarterPath { get; set; }

    [DataMember(Name = "launcher-sha256")]
    public string LauncherSha256 { get; set; }

    [DataMember(Name = "launcher-sha256-x64")]
    public string LauncherSha256X64 { get; set; }

    [DataMember(Name = "launcher-sha256-x32")]
    public string LauncherSha256X32 { get; set; }

    [DataMember(Name = "jre-sha256")]
    public string JreSha256 { get; set; }
}
