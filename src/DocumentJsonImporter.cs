/*
 * Extends the JSON import for document proxies. The base class first copies the configured import
 * properties from a JSON item onto a proxy; a DocumentProxy is then also passed to a
 * FileDocumentReadFromExternalExecutor built on the same environment, and other proxies get only
 * the base behavior.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using CYVIVEX.Interface;
using CYVIVEX.Kernel;
using CYVIVEX.Kernel.Content;

namespace CYVIVEX.Json
{
    public class DocumentJsonImporter : JsonImporter
    {
        public DocumentJsonImporter(CYVIVEXEnvironment environment, JsonDynamicRoot json, IEnumerable<MetaProxy> targetMetaProxies) : base(environment, json, targetMetaProxies)
        {
        }

        protected override void SetImportProperties(Proxy proxy, JsonDynamicItem item)
        {
            base.SetImportProperties(proxy, item);

            // A new executor is created for every imported item.
            var fileDocumentReadFromExternalExecutor = new FileDocumentReadFromExternalExecutor(Environment);
            if (fileDocumentReadFromExternalExecutor != null)
            {
                var documentProxy = proxy as DocumentProxy;
                if (documentProxy != null)
                {
                    fileDocumentReadFromExternalExecutor.ReadFromExternal(documentProxy);
                }
            }

        }
    }
}
