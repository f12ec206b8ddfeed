/*
 * Registers the JSON module as an ICyvivexPlugin through a MEF export whose metadata gives its id,
 * name, version and minimum kernel version; the class itself adds no members.
 */
using System;
using System.ComponentModel.Composition;
using CYVIVEX.Injection;
using CYVIVEX.Kernel;
using CYVIVEX.Kernel.Content;
using CYVIVEX.ServiceTask.TaskExecution;

namespace CYVIVEX.Json
{
    [Export(typeof(ICyvivexPlugin))]
    [ExportMetadata("ID", "F8021F75-405E-44BD-A9E3-FD273A5B8242")]
    [ExportMetadata("Type", typeof(JsonPlugin))]
    [ExportMetadata("Name", "CYVIVEX.JSON")]
    [ExportMetadata("Description", "Json Utility Module")]
    [ExportMetadata("Version", 1)]
    [ExportMetadata("Company", "Fentalin GmbH")]
    [ExportMetadata("Copyright", "2022, Fentalin GmbH")]
    [ExportMetadata("MinimumKernelVersion", "3.7.0.0")]
    public class JsonPlugin : ICyvivexPlugin
    {
    }
}
