/*
 * Plain adapter record, plus extension checks that classify it by its numeric ConnectionStatus.
 */
namespace VPNManager.Common.TapHelpers
{
    internal class NetwAdapter
    {
        public string Guid { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string ServiceName { get; set; }
        public int ConnectionStatus { get; set; }
    }

    internal static class TapAdapterExtensions
    {
        /// <summary>
        /// Each check compares against one fixed status value, so any other status satisfies
        /// neither.
        /// </summary>
        public static bool IsReadyToConnect(this NetwAdapter adapter) => adapter.ConnectionStatus == 7;
        public static bool IsBusy(this NetwAdapter adapter) => adapter.ConnectionStatus == 2;
    }
}
