/*
 * Validates relative package paths against Windows naming rules and resolves them under a root
 * folder, rejecting file links. Resolve validates every segment through Segments, then checks each
 * combined prefix with RejectReparsePoint.
 */
using System.Text.RegularExpressions;
namespace CloudApps.Core;
internal static class SafePath{private const string Invalid="<>:\"/\\|?*";private static readonly Regex Reserved=new("^(CON|PRN|AUX|NUL|COM[0-9¹²³]|LPT[0-9¹²³])$",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);
/// <summary>
/// Reserved names are tested on the text before the first dot with trailing spaces trimmed, so
/// "nul.txt" and "CON .log" also fail.
/// </summary>
public static bool ValidSegment(string value)=>value.Length is>0 and<=255&&!value.EndsWith('.')&&!value.EndsWith(' ')&&!value.Any(c=>c<32||Invalid.Contains(c))&&!Reserved.IsMatch(value.Split('.')[0].TrimEnd());
/// <summary>
/// Empty input, or a doubled, leading or trailing separator, produces an empty segment that fails
/// the length check and throws.
/// </summary>
public static string[] Segments(string value){var s=value.Replace('\\','/').Split('/');if(!s.All(ValidSegment))throw new CloudAppsException("The package contains a path that Windows does not support.");return s;}
public static string Resolve(string root,string relative){var current=root;foreach(var segment in Segments(relative)){current=Path.Combine(current,segment);RejectReparsePoint(current);}return current;}
/// <summary>
/// Paths that do not exist yet pass, because only missing-file and missing-folder errors are
/// caught.
/// </summary>
public static void RejectReparsePoint(string path){try{if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new CloudAppsException("A Windows file link was found in the working folder.");}catch(FileNotFoundException){}catch(DirectoryNotFoundException){}}}
public enum CatalogAction{Run,OpenFolder,PrepareOnly,Install}
public enum PackageKind{Archive,File,Installer}
public interface IArchiveExtractor{void Extract(string archive,string destination,string? password,IProgress<TransferState>progress,CancellationToken cancellation);}
