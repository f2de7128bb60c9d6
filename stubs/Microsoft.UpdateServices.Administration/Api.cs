// Stand-in for the WSUS administration API and the WSUS server behind it, neither of which can be
// had here. It holds only the types and members that the five programs call, written from how they
// use them. AdminProxy.GetUpdateServer reads the server's state from the XML file named by the
// environment variable WSUS_SERVER_DATA (see ServerData.cs and README.md).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Xml.Linq;

namespace Microsoft.UpdateServices.Administration
{
    public static class AdminProxy
    {
        /// <summary>Connects to the server whose state the file named by WSUS_SERVER_DATA holds.</summary>
        public static IUpdateServer GetUpdateServer()
        {
            string path = Environment.GetEnvironmentVariable("WSUS_SERVER_DATA");
            if (string.IsNullOrEmpty(path))
                throw new InvalidOperationException("No WSUS server: WSUS_SERVER_DATA names no server data file.");
            return new UpdateServer(XDocument.Load(path).Root);
        }
    }

    public static class ComputerTargetGroupId
    {
        /// <summary>The built-in group that holds every computer.</summary>
        public static readonly Guid AllComputers = new Guid("a0a0a0a0-0000-0000-0000-000000000001");
    }

    public class UpdateRevisionId
    {
        /// <summary>The stand-in keeps one revision of each update, so the revision number is not kept.</summary>
        public UpdateRevisionId(Guid updateId, int revisionNumber)
        {
            UpdateId = updateId;
        }

        public Guid UpdateId { get; }
    }

    public interface IUpdateServer
    {
        UpdateServerStatus GetStatus();
        StringCollection GetComponentsWithErrors();
        IUpdateServerConfiguration GetConfiguration();
        ISubscription GetSubscription();
        IUpdate GetUpdate(UpdateRevisionId id);
        UpdateCollection GetUpdates();
        UpdateClassificationCollection GetUpdateClassifications();
        ComputerTargetCollection GetComputerTargets();
        IComputerTarget GetComputerTarget(string id);
        ComputerTargetGroupCollection GetComputerTargetGroups();
        IComputerTargetGroup GetComputerTargetGroup(Guid id);
        IAutomaticUpdateApprovalRule GetInstallApprovalRule();
        IAutomaticUpdateApprovalRule GetScanApprovalRule();
        UpdateEventCollection GetUpdateEventHistory(DateTime fromDate, DateTime toDate, IComputerTarget computer);
    }

    /// <summary>
    /// Every count is read as stored in the Status element, with 0 where an attribute is absent,
    /// while a real WSUS server works these counts out from its updates and computers; here they
    /// can disagree with what GetUpdates and GetComputerTargets return.
    /// </summary>
    public class UpdateServerStatus : ServerObject
    {
        public int UpdateCount => Get<int>();
        public int ApprovedUpdateCount => Get<int>();
        public int NotApprovedUpdateCount => Get<int>();
        public int DeclinedUpdateCount => Get<int>();
        public int ComputerTargetCount => Get<int>();
        public int ComputerTargetsNeedingUpdatesCount => Get<int>();
        public int ComputerTargetsWithUpdateErrorsCount => Get<int>();
        public int CriticalOrSecurityUpdatesNotApprovedForInstallCount => Get<int>();
        public int WsusInfrastructureUpdatesNotApprovedForInstallCount => Get<int>();
        public int CustomComputerTargetGroupCount => Get<int>();
        public int ExpiredUpdateCount => Get<int>();
        public int UpdatesNeededByComputersCount => Get<int>();
        public int UpdatesNeedingFilesCount => Get<int>();
    }

    public interface IUpdateServerConfiguration
    {
        bool UseProxy { get; }
        bool AllowProxyCredentialsOverNonSsl { get; }
        bool AnonymousProxyAccess { get; }
        string ProxyName { get; }
        int ProxyServerPort { get; }
        string ProxyUserDomain { get; }
        string ProxyUserName { get; }
        bool HasProxyPassword { get; }
        bool AllUpdateLanguagesEnabled { get; }
        StringCollection GetEnabledUpdateLanguages();
        bool AutoApproveWsusInfrastructureUpdates { get; }
        bool AutoRefreshUpdateApprovals { get; }
        bool DownloadExpressPackages { get; }
        bool DownloadUpdateBinariesAsNeeded { get; }
        bool HostBinariesOnMicrosoftUpdate { get; }
        string LocalContentCachePath { get; }
        string LogDestinations { get; }
        string LogFilePath { get; }
        string LogLevel { get; }
        long LogRolloverFileSizeInBytes { get; }
        bool SyncFromMicrosoftUpdate { get; }
        string UpstreamWsusServerName { get; }
        int UpstreamWsusServerPortNumber { get; }
        bool UpstreamWsusServerUseSsl { get; }
        bool IsReplicaServer { get; }
        TimeSpan ClientEventExpirationTime { get; }
        TimeSpan ExpiredEventDetectionPeriod { get; }
        DateTime LastConfigChange { get; }
        TimeSpan ServerEventExpirationTime { get; }
        Guid ServerId { get; }
        string TargetingMode { get; }
    }

    public interface ISubscription
    {
        ISynchronizationInfo GetLastSynchronizationInfo();
        SubscriptionEventCollection GetEventHistory();
        UpdateCategoryCollection GetUpdateCategories();
        UpdateClassificationCollection GetUpdateClassifications();
    }

    public interface ISynchronizationInfo
    {
        DateTime StartTime { get; }
        DateTime EndTime { get; }
        SynchronizationError Error { get; }
        string ErrorText { get; }
        SynchronizationResult Result { get; }
        bool StartedManually { get; }
        SynchronizationUpdateErrorInfoCollection UpdateErrors { get; }
    }

    public class SynchronizationUpdateErrorInfo : ServerObject
    {
        public UpdateRevisionId UpdateId => new UpdateRevisionId(Get<Guid>(), 0);
        public SynchronizationError Error => Get<SynchronizationError>();
        public string ErrorText => Get<string>();
    }

    public interface ISubscriptionEvent
    {
        DateTime CreationDate { get; }
        string Message { get; }
    }

    public interface IUpdateCategory
    {
        string Title { get; }
    }

    public interface IUpdateClassification
    {
        Guid Id { get; }
        string Title { get; }
    }

    public interface IAutomaticUpdateApprovalRule
    {
        bool Enabled { get; }
        UpdateClassificationCollection GetUpdateClassifications();
        ComputerTargetGroupCollection GetComputerTargetGroups();
    }

    public interface IUpdate
    {
        UpdateRevisionId Id { get; }
        string Title { get; }
        StringCollection KnowledgebaseArticles { get; }
        StringCollection SecurityBulletins { get; }
        StringCollection ProductTitles { get; }
        bool IsApproved { get; }
        bool IsLatestRevision { get; }
        bool IsSuperseded { get; }
        PublicationState PublicationState { get; }
        DateTime ArrivalDate { get; }
        IUpdateClassification GetUpdateClassification();
        UpdateApprovalCollection GetUpdateApprovals();
    }

    public interface IUpdateApproval
    {
        Guid Id { get; }
        UpdateApprovalAction Action { get; }
        UpdateApprovalState State { get; }
        DateTime CreationDate { get; }
        DateTime Deadline { get; }
        string AdministratorName { get; }
        IComputerTargetGroup GetComputerTargetGroup();
    }

    public interface IComputerTarget
    {
        string Id { get; }
        string FullDomainName { get; }
        string IPAddress { get; }
        DateTime LastReportedStatusTime { get; }
        DateTime LastSyncTime { get; }
        OSInfo OSInfo { get; }
        IComputerTargetGroup GetComputerTargetGroup();
        UpdateInstallationInfoCollection GetUpdateInstallationInfoPerUpdate();
    }

    public class OSInfo : ServerObject
    {
        public OSVersion Version => Child<OSVersion>("Version");
    }

    public class OSVersion : ServerObject
    {
        public int Major => Get<int>();
        public int Minor => Get<int>();
        public int Build => Get<int>();
        public int ServicePackMajor => Get<int>();
        public int ServicePackMinor => Get<int>();
    }

    public interface IComputerTargetGroup
    {
        Guid Id { get; }
        string Name { get; }
        ComputerTargetCollection GetComputerTargets();
        UpdateSummaryCollection GetSummaryPerUpdate();
        UpdateSummaryCollection GetTotalSummaryPerComputerTarget();
    }

    public interface IUpdateInstallationInfo
    {
        UpdateInstallationState UpdateInstallationState { get; }
        IUpdate GetUpdate();
    }

    public interface IUpdateSummary
    {
        Guid UpdateId { get; }
        string ComputerTargetId { get; }
        int InstalledCount { get; }
        int InstalledPendingRebootCount { get; }
        int FailedCount { get; }
        int DownloadedCount { get; }
        int NotInstalledCount { get; }
        int NotApplicableCount { get; }
        int UnknownCount { get; }
    }

    public interface IUpdateEvent
    {
        DateTime CreationDate { get; }
        string Message { get; }
        int ErrorCode { get; }
        InstallationStatus Status { get; }
        IUpdate GetUpdate();
        IComputerTarget GetComputer();
    }

    public enum UpdateInstallationState { Unknown, NotApplicable, NotInstalled, Downloaded, Installed, Failed, InstalledPendingReboot }

    public enum InstallationStatus { Succeeded, Failed, FailedOrRequiresAdministratorAction }

    public enum SynchronizationError { NoError, FileDownloadError }

    public enum SynchronizationResult { Never, Succeeded, Failed }

    public enum PublicationState { Published, Expired }

    public enum UpdateApprovalAction { Install, Uninstall, NotApproved }

    public enum UpdateApprovalState { Latest, Obsolete }

    public class UpdateCollection : List<IUpdate> { }
    public class UpdateApprovalCollection : List<IUpdateApproval> { }
    public class UpdateClassificationCollection : List<IUpdateClassification> { }
    public class UpdateCategoryCollection : List<IUpdateCategory> { }
    public class SubscriptionEventCollection : List<ISubscriptionEvent> { }
    public class SynchronizationUpdateErrorInfoCollection : List<SynchronizationUpdateErrorInfo> { }
    public class ComputerTargetCollection : List<IComputerTarget> { }
    public class ComputerTargetGroupCollection : List<IComputerTargetGroup> { }
    public class UpdateInstallationInfoCollection : List<IUpdateInstallationInfo> { }
    public class UpdateSummaryCollection : List<IUpdateSummary> { }
    public class UpdateEventCollection : List<IUpdateEvent> { }
}
