using System.Runtime.CompilerServices;

// The tests shorten the controller reboot wait (_controllerRebootWaitms).
[assembly: InternalsVisibleTo("WindToolsService.Tests")]
