/*
 * Stores files on disk under one of two roots: a private storage folder (from the configuration
 * key StorageFolder, or a Data folder beside the entry assembly) or the public web root.
 * GetFilePath maps every file name and container subfolder to a path and keeps only the last
 * segment of the name. Saving returns the container-relative path with forward slashes, new files
 * get a GUID name, and editing deletes the old file before saving a new one. The extension methods
 * prepare wwwroot and register the service as a singleton next to the scoped URL resolver.
 */
using Microsoft.AspNetCore.Hosting;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace Framework.Core.Utils
{
    public static class FileStorageServiceEx
    {
        private const string WebRootDir = "wwwroot";

        public static void UseDefaultWebRoot(this IWebHostBuilder host)
        {
            // A wwwroot folder beside the entry assembly, created if absent so the host's web root
            // exists.
            string root = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly()!.Location)!, WebRootDir);
            Directory.CreateDirectory(root);

            host.UseWebRoot(root);
        }

        public static void AddFileStorage(this IServiceCollection services)
        {
            services.AddHttpContextAccessor();
            services.AddScoped<IHttpUrlResolverService, HttpUrlResolverService>();
            // The factory hands the host's WebRootPath and the configuration to the constructor.
            services.AddSingleton<IFileStorageService, FileStorageService>(
                obj => new FileStorageService(
                    obj.GetService<IWebHostEnvironment>()!.WebRootPath,
                    obj.GetService<IConfiguration>()!));
        }
    }

    public class FileStorageService : IFileStorageService
    {
        private const string StorageFolderFixed = "Data";
        private const string StorageFolderKey = "StorageFolder";

        private string? _sStorageFolder;
        private string? _sWebFolder;

        private readonly string _sWebRoot;
        private readonly IConfiguration _config;

        public string StorageFolder
        {
            get
            {
                // A configured value wins; the Data default applies only when the key is absent.
                if (_sStorageFolder == null)
                    _sStorageFolder = _config[StorageFolderKey];

                if (_sStorageFolder == null)
                    _sStorageFolder =
                        Path.Combine(
                            Path.GetDirectoryName(Assembly.GetEntryAssembly()!.Location)!,
                            StorageFolderFixed);

                return _sStorageFolder;
            }
        }

        public string WebFolder
        {
            get
            {
                if (_sWebFolder == null)
                {
                    // Path.Combine returns _sWebRoot unchanged when it is rooted, so an absolute
                    // WebRootPath is used as is and a relative one is resolved against the entry
                    // assembly folder.
                    _sWebFolder = Path.Combine(
                            Path.GetDirectoryName(Assembly.GetEntryAssembly()!.Location)!,
                            _sWebRoot);

                    // The empty check matters because combining with an empty root yields the
                    // assembly folder itself, which exists.
                    if (!Directory.Exists(_sWebFolder) || string.IsNullOrEmpty(_sWebRoot))
                        throw new Exception("Webroot (wwwroot) folder is missing - create it or call UseDefaultWebRoot");
                }

                return _sWebFolder;
            }
        }

        public FileStorageService(string sWebRoot, IConfiguration config)
        {
            _sWebRoot = sWebRoot;
            _config = config;
        }

        public Task<bool> HasFile(string sFileName, string? sContainer, bool bPublic = false)
        {
            string? sFilePath = GetFilePath(sFileName, sContainer, bPublic);
            return Task.FromResult(File.Exists(sFilePath));
        }

        public async Task<string[]> ReadFileAsync(string sFileName, string? sContainer, bool bPublic = false)
        {
            string? sFilePath = GetFilePath(sFileName, sContainer, bPublic);
            // A missing file reads as an empty array rather than throwing.
            if (!File.Exists(sFilePath))
                return new string[0];

            return
                await File.ReadAllLinesAsync(sFilePath);
        }

        public async Task<byte[]> ReadBinFileAsync(string sFileName, string? sContainer, bool bPublic = false)
        {
            string? sFilePath = GetFilePath(sFileName, sContainer, bPublic);
            if (!File.Exists(sFilePath))
                return new byte[0];

            return
                await File.ReadAllBytesAsync(sFilePath);
        }

        public async Task<string?> SaveFileAsync(byte[]? content, string sFileName, string sContainer, bool bPublic = false)
        {
            // Null or empty content saves nothing and returns null.
            if (content == null || content.Length == 0)
                return null;

            string? sFilePath = GetFilePath(sFileName, sContainer, bPublic);
            // Null when the name reduces to nothing, for example "docs/".
            if (string.IsNullOrEmpty(sFilePath))
                return null;

            string? sFolder = Path.GetDirectoryName(sFilePath);
            if (!Directory.Exists(sFolder))
                Directory.CreateDirectory(sFolder); // cannot be null because the file is checked for a directory!

            await File.WriteAllBytesAsync(sFilePath, content);

            // Example: container "images" and file "a.jpg" return "images/a.jpg", with backslashes
            // turned into '/'.
            string sNewPath = Path.Combine(sContainer, Path.GetFileName(sFilePath));
            sNewPath = sNewPath.Replace('\\', '/');
            return sNewPath;
        }

        public Task<string?> SaveNewFileAsync(byte[]? content, string? sExt, string? sContainer, bool bPublic = false)
        {
            // With no extension given, files are saved as jpg.
            if (string.IsNullOrEmpty(sExt))
                sExt = "jpg";

            // ".png" becomes "png", so the name below does not get a doubled dot.
            if (sExt.StartsWith('.'))
                sExt = sExt.Remove(0, 1);

            return
                SaveFileAsync(content, $"{Guid.NewGuid()}.{sExt}", sContainer, bPublic);
        }

        public async Task<string?> EditFileAsync(byte[]? content, string sFileName, string? sContainer, bool bPublic = false)
        {
            // The old file is deleted before anything is saved, so it is gone even when empty
            // content makes the save return null; the new file gets a fresh GUID name with the old
            // extension.
            await DeleteFile(sFileName, sContainer, bPublic);
            return
                await SaveNewFileAsync(content, Path.GetExtension(sFileName), sContainer, bPublic);
        }

        public Task DeleteFile(string sFileName, string? sContainer, bool bPublic = false)
        {
            string? sFilePath = GetFilePath(sFileName, sContainer, bPublic);

            if (File.Exists(sFilePath))
                File.Delete(sFilePath);

            return Task.FromResult(0);
        }

        [return: NotNullIfNotNull(nameof(sFileName))]
        private string? GetFilePath(string sFileName, string? sContainer, bool bPublic)
        {
            // Example: "../x/a.txt" becomes "a.txt".
            sFileName = Path.GetFileName(sFileName);
            if (string.IsNullOrEmpty(sFileName))
                return null;

            // Example: private storage "/app/Data", container "docs" and name "a.txt" give
            // "/app/Data/docs/a.txt".
            string res = Path.Combine(
                bPublic ? WebFolder : StorageFolder,
                sContainer,
                sFileName);

            return res;
        }
    }
}
