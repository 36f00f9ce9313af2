using System.Buffers;
using SELVEZO.iPhoneTransfer.Core;
namespace SELVEZO.iPhoneTransfer.Device;
/// <summary>
/// Read-only content-signature probe for a local staged file. It never modifies the
/// file and uses a shared-read handle. A file
/// extension can lie about the real container; reading the magic bytes tells the
/// truth (e.g. HEIC recorded as .jpg).
/// </summary>
public static class LocalMediaSignatureProbe
{
 public static MediaKind Probe(string path)
 {
  try
  {
   // Sharing read, write and delete lets the probe open a file another process still holds open.
   using var fs=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Write|FileShare.Delete);
   Span<byte> header=stackalloc byte[64];
   var read=fs.Read(header);
   // A file shorter than 64 bytes yields a shorter slice; every check below guards its own minimum
   // length.
   return Probe(header[..read]);
  }
  catch{return MediaKind.Other;}
 }
 public static MediaKind Probe(ReadOnlySpan<byte> header)
 {
  if(header.Length>=3&&header[0]==0xFF&&header[1]==0xD8&&header[2]==0xFF)return MediaKind.Photo;
  if(header.Length>=8&&header[..8].SequenceEqual(new byte[]{0x89,0x50,0x4E,0x47,0x0D,0x0A,0x1A,0x0A}))return MediaKind.Photo;
  if(header.Length>=4&&((header[0]=='I'&&header[1]=='I'&&header[2]==42&&header[3]==0)||(header[0]=='M'&&header[1]=='M'&&header[2]==0&&header[3]==42)))return MediaKind.Photo;
  // ISO base media files carry "ftyp" at offset 4 and a four-character brand at offset 8, so at
  // least 12 bytes are required.
  if(header.Length>=12&&header[4]=='f'&&header[5]=='t'&&header[6]=='y'&&header[7]=='p')
  {
   var brand=System.Text.Encoding.ASCII.GetString(header.Slice(8,4));
   if(brand is "heic" or "hevc" or "heix" or "hevx" or "heim" or "heis" or "avis" or "mif1" or "msf1" or "avif")return MediaKind.Photo;
   // Brands are matched exactly and case-sensitively, including trailing spaces such as "qt  "; an
   // unlisted brand falls through to Other.
   if(brand is "qt  " or "isom" or "iso2" or "mp41" or "mp42" or "M4V " or "avc1" or "hvc1" or "hev1")return MediaKind.Video;
  }
  return MediaKind.Other;
 }
}
