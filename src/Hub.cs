/*
 * Holds shared identity constants, the runner contract used to start the flashing tool, and the
 * stage values reported through upgrade progress.
 */
using System;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace TALVELIA
{
    /// <summary>TALVELIA_UpgradeHUb 版本、发布日期和日期化文件名的唯一来源。</summary>
    internal static class HubIdentity
    {
        public const string Version = "0.2.0";
        public const string YearWeek = "2026W42";
        public const string FileStem = "ElreNix.2.0_2026W42";
        /// <summary>
        /// Built from Version, so changing Version also changes the displayed text.
        /// </summary>
        public const string DisplayVersion = "V" + Version;
    }

    internal interface IBackendRunner
    {
        /// <summary>
        /// Implementations stream output lines to the callback and report exit code, timeout and
        /// output completeness in BackendResult.
        /// </summary>
        BackendResult Run(string executable, string arguments, string workingDirectory,
            int timeout, Action<string> output, Action<BackendProgress> progress);
    }

    internal enum UpgradeStage
    {
        Idle, Checking, Writing, Verifying, Completed, Failed
    }
}
