using Microsoft.Extensions.Configuration;

namespace GALREVAN.FileManagementService.Business
{
    public interface IFileUrlGenerator
    {
        string GetFileUrl(string filePath);
    }

    public class FileUrlGenerator : IFileUrlGenerator
    {
        private readonly string _fileUrlBase;

        public FileUrlGenerator(IConfiguration configuration)
        {
            _fileUrlBase = configuration["FileUrlBase"];
        }

        public string GetFileUrl(string filePath)
        {
            return $"{_fileUrlBase}/{filePath}";
        }
    }
}
