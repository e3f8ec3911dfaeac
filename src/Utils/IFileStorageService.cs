/*
 * Declares file storage addressed by a file name and a container. Every file call takes a bPublic
 * flag that defaults to false. Reading returns either text lines or raw bytes. SaveNewFileAsync
 * takes only an extension, so the stored name comes back as its string result.
 */
#region using

using System.Threading.Tasks;

#endregion

namespace Framework.Core.Utils;

#region interface
public interface IFileStorageService{
  string WebFolder{ get; }

  Task<bool>     HasFile(string sFile, string sContainer, bool bPublic = false);
  Task<string[]> ReadFileAsync(string sFileName, string sContainer, bool bPublic = false);
  Task<byte[]>   ReadBinFileAsync(string sFile, string sContainer, bool bPublic = false);

  Task<string> SaveFileAsync(byte[] content, string sFileName, string sContainer, bool bPublic = false);
  Task<string> SaveNewFileAsync(byte[] content, string sExt, string sContainer, bool bPublic = false);
  Task<string> EditFileAsync(byte[] content, string sFile, string sContainer, bool bPublic = false);
  Task DeleteFile(string sFile, string sContainer, bool bPublic = false);
}
#endregion
