using System;
using System.IO;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

public static partial class Types
{
    /// <summary>
    /// The ways the program asks the user, as the start wires them (message boxes and file
    /// dialogs in the program, plain functions in tests).
    /// </summary>
    public sealed class Dialogs
    {
        public Dialogs(Action<string> showMessage, Func<string, bool> askYesNo, Func<string, string, FSharpValueOption<string>> askSaveFile, Func<string, string, FSharpValueOption<string>> askText)
        {
            this.showMessage = showMessage;
            this.askYesNo = askYesNo;
            this.askSaveFile = askSaveFile;
            this.askText = askText;
        }

        /// <summary>Shows a message.</summary>
        public Action<string> showMessage { get; }
        /// <summary>Asks a yes/no question; true for yes.</summary>
        public Func<string, bool> askYesNo { get; }
        /// <summary>(title, suggested file name): the path chosen, or ValueNone when cancelled.</summary>
        public Func<string, string, FSharpValueOption<string>> askSaveFile { get; }
        /// <summary>(prompt, initial text): the text entered, or ValueNone when cancelled.</summary>
        public Func<string, string, FSharpValueOption<string>> askText { get; }
    }

    /// <summary>
    /// The start's services: the licence check, the telemetry permission, the log upload and the
    /// new-version check, over the maker's services (stand-ins in stubs/MakerServices).
    /// </summary>
    public sealed class SetUp
    {
        public const string Product = "sda";
        public const string Version = "0.85.0 [BETA]";

        private readonly Configuration configuration;
        private readonly MakerServices.LicenceServer licenceServer;
        private readonly MakerServices.LogUpload logUpload;
        private readonly MakerServices.VersionCheck versionCheck;

        public SetUp(Configuration configuration, MakerServices.LicenceServer licenceServer, MakerServices.LogUpload logUpload, MakerServices.VersionCheck versionCheck, string logFolder)
        {
            this.configuration = configuration;
            this.licenceServer = licenceServer;
            this.logUpload = logUpload;
            this.versionCheck = versionCheck;
            this.LogFolder = logFolder;
        }

        /// <summary>Where the program writes its logs.</summary>
        public string LogFolder { get; }

        /// <summary>
        /// Asks the licence server whether this machine is licensed. When it is not, the user is
        /// told so: that the program will close (atStart) or that the licence is still missing
        /// (afterContinue, from the licence screen).
        /// </summary>
        public bool CheckLicense(Dialogs dialogs, bool afterContinue, bool atStart)
        {
            if (licenceServer.IsLicensed(Product, Environment.MachineName))
            {
                return true;
            }
            if (atStart)
            {
                dialogs.showMessage("No licence was found for this computer. The program will close.");
            }
            else if (afterContinue)
            {
                dialogs.showMessage("The licence is still missing. The program will close.");
            }
            return false;
        }

        /// <summary>Asks whether the logs may be sent, and keeps the answer in the settings.</summary>
        public bool ShowTelemetryPrompt(Dialogs dialogs)
        {
            bool allowed = dialogs.askYesNo("May the program send its logs to help find faults?");
            Database.tryWriteGlobalSetting(configuration, "telemetry permission", Serialization.Flag.serialize(allowed));
            return allowed;
        }

        /// <summary>
        /// Hands the logs to the log upload when the user allowed it (the stored telemetry answer)
        /// and there are any: 0 when they could not be compressed, else 1 (nothing to send is no
        /// failure).
        /// </summary>
        public FSharpAsync<int> SendLogs()
        {
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<int>>(_ =>
            {
                FSharpOption<string> answer = Database.tryReadGlobalSetting(configuration, "telemetry permission");
                bool allowed = answer != null && Serialization.Flag.deserialize(answer.Value).Equals(FSharpValueOption<bool>.NewValueSome(true));
                bool hasLogs = Directory.Exists(LogFolder) && Directory.GetFiles(LogFolder).Length > 0;
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(allowed && hasLogs && logUpload.Upload(LogFolder) == null ? 0 : 1);
            }));
        }

        /// <summary>The newer version's text, if the version service knows one.</summary>
        public FSharpAsync<FSharpValueOption<string>> CheckForNewVersion()
        {
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(FuncConvert.FromFunc<Unit, FSharpAsync<FSharpValueOption<string>>>(_ =>
            {
                string newer = versionCheck.NewerVersion(Product, Version);
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Return(newer == null ? FSharpValueOption<string>.ValueNone : FSharpValueOption<string>.NewValueSome(newer));
            }));
        }

        /// <summary>The stand-ins, with logs in folder/logs and the compressed ones in folder/outbox.</summary>
        public static SetUp create(Configuration configuration, string folder)
        {
            return new SetUp(configuration, new MakerServices.LicenceServer(), new MakerServices.LogUpload(Path.Combine(folder, "outbox")), new MakerServices.VersionCheck(), Path.Combine(folder, "logs"));
        }
    }
}
