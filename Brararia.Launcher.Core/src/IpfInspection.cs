/*
 * Records for describing entries of an archive and for JSON patch plans in two formats.
 * IpfArchiveEntry holds each entry's position, record offsets and lengths, flags, compression
 * method, CRC-32, decoded name and a directory marker. A v1 plan gives each archive path one
 * descriptor and payload. A v2 plan gives each path an expected SHA-256 and length plus a list of
 * descriptor and payload variants.
 */
using System.IO.Compression;
namespace Brararia.Launcher.Core;public sealed record IpfArchiveEntry(int Index,string RawNameBase64,int Occurrence,long LocalRecordOffset,long LocalRecordLength,long DataOffset,long CompressedLength,long UncompressedLength,ushort Flags,ushort CompressionMethod,uint Crc32,string DecodedName,bool IsDirectory);public sealed record IpfPatchPlan{
/// <summary>
/// JsonRequired makes System.Text.Json reject input that lacks Format or Archives, so these
/// defaults apply only to plans built in code; nothing here checks Format's value.
/// </summary>
public const string FormatName="brararia-ipf-patch-v1";[System.Text.Json.Serialization.JsonRequired]public string Format{get;init;}=FormatName;[System.Text.Json.Serialization.JsonRequired]public List<IpfPatchArchive> Archives{get;init;}=[];}
public sealed record IpfPatchArchive{[System.Text.Json.Serialization.JsonRequired]public string Path{get;init;}=string.Empty;[System.Text.Json.Serialization.JsonRequired]public string Descriptor{get;init;}=string.Empty;[System.Text.Json.Serialization.JsonRequired]public string Payload{get;init;}=string.Empty;}
public sealed record IpfVariantPatchPlan{public const string FormatName="brararia-ipf-patch-v2";[System.Text.Json.Serialization.JsonRequired]public string Format{get;init;}=FormatName;[System.Text.Json.Serialization.JsonRequired]public List<IpfVariantPatchArchive> Archives{get;init;}=[];}
/// <summary>
/// ResultLength has no initializer, so it is 0 in plans built in code that do not set it.
/// </summary>
public sealed record IpfVariantPatchArchive{[System.Text.Json.Serialization.JsonRequired]public string Path{get;init;}=string.Empty;[System.Text.Json.Serialization.JsonRequired]public string ResultSha256{get;init;}=string.Empty;[System.Text.Json.Serialization.JsonRequired]public long ResultLength{get;init;}
/// <summary>
/// Holds any number of descriptor and payload pairs for one path, where a v1 archive holds exactly
/// one.
/// </summary>
[System.Text.Json.Serialization.JsonRequired]public List<IpfPatchVariant> Variants{get;init;}=[];}
public sealed record IpfPatchVariant{
    [System.Text.Json.Serialization.JsonRequired]public string Descriptor{get;init;}=string.Empty;
    [System.Text.Json.Serialization.JsonRequired]public string Payload{get;init;}=string.Empty;
}
