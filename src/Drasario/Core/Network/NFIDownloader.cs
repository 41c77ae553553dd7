/*
 * Fetches NFI data over HTTP through the network manager: the upload info list as JSON, and single
 * files as raw bytes. Both calls first load the routed host when the route API is enabled and no
 * host is known yet, then send a GET and return null on failure instead of throwing.
 * UploadedNfiInfoDTO holds the deserialized list and lets callers find or update its entries by
 * file name.
 */
using Drasario.Libraries.Network;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Drasario.Core.Network
{
    public static class NFIDownloader
    {
        /// <summary>
        /// Returns null both when the request fails and when the response cannot be parsed; only
        /// the parse failure is logged.
        /// </summary>
        public static async Task<UploadedNfiInfoDTO> LoadUploadedNfiInfo()
        {
            if (INetworkManager.Instance.UseRouteApi && string.IsNullOrEmpty(INetworkManager.Instance.RoutedHost))
            {
                await INetworkManager.Instance.LoadRouteUrl(default);
            }
            var loadInfoRequest = new UnityJsonHttpRequest(INetworkManager.Instance.NFIUploadInfoUrl);

            await loadInfoRequest.Get();

            if (!loadInfoRequest.IsSuccess)
                return null;

            UploadedNfiInfoDTO uploadedNfiInfoDTO = null;
            try
            {
                uploadedNfiInfoDTO = INetworkManager.Instance.JsonLib.ToObject<UploadedNfiInfoDTO>(loadInfoRequest.ResponseDataAsString);
            }
            catch
            {
                Drasario.Common.IDrasarioLogger.LogError<CoreTags.Network>("Error getting NFI info");
            }

            return uploadedNfiInfoDTO;
        }

        public static async Task<byte[]> DownloadNfi(string fileName)
        {
            if (INetworkManager.Instance.UseRouteApi && string.IsNullOrEmpty(INetworkManager.Instance.RoutedHost))
            {
                await INetworkManager.Instance.LoadRouteUrl(default);
            }
            // The file name is appended after a slash exactly as given, without escaping.
            string url = INetworkManager.Instance.NFIDownloadUrl + "/" + fileName;
            var request = new UnityHttpRequest(url);
            await request.Get();
            if (request.IsSuccess)
            {
                return request.ResponseData;
            }
            return null;
        }
    }

    public class UploadedNfiInfoDTO
    {
        public List<Drasario.Core.FileSystem.UpdatedFile> nfis = new List<Drasario.Core.FileSystem.UpdatedFile>();

        /// <summary>
        /// Linear search by exact, case-sensitive name; returns null when no entry matches.
        /// </summary>
        public FileSystem.UpdatedFile FindByName(string fileName)
        {
            foreach(FileSystem.UpdatedFile file in nfis)
            {
                if (file.Name.Equals(fileName))
                {
                    return file;
                }
            }
            return null;
        }

        /// <summary>
        /// Updates the version and deleted flag of the first entry with the file's name, or else
        /// appends a new entry copying its category, name and unique id; e.g. an existing entry at
        /// version 2 becomes version 3 in place, with no duplicate added.
        /// </summary>
        internal void AddOrUpdate(FileSystem.IFile file, int version, bool deleted)
        {
            foreach(FileSystem.UpdatedFile f in nfis)
            {
                if (f.Name.Equals(file.Name))
                {
                    f.Deleted = deleted;
                    f.Version = version;
                    return;
                }
            }
            var newFile = new FileSystem.UpdatedFile() { Category = file.Category, Version = version, Deleted = deleted, Name = file.Name, UniqueId = file.UniqueId };
            nfis.Add(newFile);
        }
    }
}
