using CYVIVEX.Kernel;

namespace CYVIVEX.Json
{
    /// <summary>
    /// Reads JSON as <see cref="ReadJsonExecutor"/> does and loads the file of each document record
    /// through a <see cref="DocumentJsonImporter"/>.
    /// </summary>
    public class ReadDocumentJsonExecutor : ReadJsonExecutor
    {
        public ReadDocumentJsonExecutor(CYVIVEXEnvironment environment) : base(environment)
        {
        }

        protected override JsonImporter GetJsonImporter(string json)
        {
            return new DocumentJsonImporter(Environment, new JsonDynamicRoot(json), TargetMetaProxies);
        }
    }
}
