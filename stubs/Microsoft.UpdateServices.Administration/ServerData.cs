// Stand-in for the WSUS server behind the administration API: the server's state is read from an
// XML file, one element per object, its values as attributes named like the members that read
// them. Lists are written as one attribute with ';' between the values; references name the other
// object's Id. Lookups, group membership, event dates and summaries are worked out from that data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace Microsoft.UpdateServices.Administration
{
    /// <summary>An object of the server, reading its values from one element of the data file.</summary>
    public abstract class ServerObject
    {
        internal UpdateServer Server;
        internal XElement Element;

        internal T Child<T>(string name) where T : ServerObject, new()
            => new T { Server = Server, Element = Element.Element(name) };

        internal IEnumerable<T> Children<T>(string name) where T : ServerObject, new()
            => Element.Elements(name).Select(e => new T { Server = Server, Element = e });

        /// <summary>The attribute named like the calling member, or the type's default where it is absent.</summary>
        internal T Get<T>([CallerMemberName] string name = null)
        {
            string value = (string)Element?.Attribute(name);
            return value == null ? default : (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
        }

        internal StringCollection GetList([CallerMemberName] string name = null)
        {
            StringCollection list = new StringCollection();
            string value = Get<string>(name);
            if (!string.IsNullOrEmpty(value))
                list.AddRange(value.Split(';'));
            return list;
        }

        internal IEnumerable<Guid> GetIds(string name) => GetList(name).Cast<string>().Select(Guid.Parse);
    }

    static class CollectionExtensions
    {
        internal static C Fill<C>(this C collection, IEnumerable<object> items) where C : IList
        {
            foreach (object item in items)
                collection.Add(item);
            return collection;
        }
    }

    class UpdateServer : ServerObject, IUpdateServer
    {
        internal UpdateServer(XElement data)
        {
            Server = this;
            Element = data;
        }

        internal IEnumerable<Update> Updates => Children<Update>("Update");
        internal IEnumerable<ComputerTarget> Computers => Children<ComputerTarget>("Computer");
        IEnumerable<ComputerTargetGroup> Groups => Children<ComputerTargetGroup>("Group");
        IEnumerable<UpdateClassification> Classifications => Children<UpdateClassification>("Classification");

        internal IUpdateClassification GetUpdateClassification(Guid id) => Classifications.First(c => c.Id == id);

        internal UpdateClassificationCollection GetUpdateClassifications(IEnumerable<Guid> ids)
            => new UpdateClassificationCollection().Fill(ids.Select(GetUpdateClassification));

        internal ComputerTargetGroupCollection GetComputerTargetGroups(IEnumerable<Guid> ids)
            => new ComputerTargetGroupCollection().Fill(ids.Select(GetComputerTargetGroup));

        public UpdateServerStatus GetStatus() => Child<UpdateServerStatus>("Status");
        public StringCollection GetComponentsWithErrors() => GetList("ComponentsWithErrors");
        public IUpdateServerConfiguration GetConfiguration() => Child<UpdateServerConfiguration>("Configuration");
        public ISubscription GetSubscription() => Child<Subscription>("Subscription");
        public IUpdate GetUpdate(UpdateRevisionId id) => Updates.First(u => u.Id.UpdateId == id.UpdateId);
        public UpdateCollection GetUpdates() => new UpdateCollection().Fill(Updates);
        public UpdateClassificationCollection GetUpdateClassifications() => new UpdateClassificationCollection().Fill(Classifications);
        public ComputerTargetCollection GetComputerTargets() => new ComputerTargetCollection().Fill(Computers);
        public IComputerTarget GetComputerTarget(string id) => Computers.First(c => c.Id == id);
        public ComputerTargetGroupCollection GetComputerTargetGroups() => new ComputerTargetGroupCollection().Fill(Groups);
        public IComputerTargetGroup GetComputerTargetGroup(Guid id) => Groups.First(g => g.Id == id);
        public IAutomaticUpdateApprovalRule GetInstallApprovalRule() => Child<ApprovalRule>("InstallApprovalRule");
        public IAutomaticUpdateApprovalRule GetScanApprovalRule() => Child<ApprovalRule>("ScanApprovalRule");

        public UpdateEventCollection GetUpdateEventHistory(DateTime fromDate, DateTime toDate, IComputerTarget computer)
            => new UpdateEventCollection().Fill(Computers.First(c => c.Id == computer.Id).Children<UpdateEvent>("Event")
                .Where(e => e.CreationDate >= fromDate && e.CreationDate <= toDate));
    }

    /// <summary>
    /// Each setting is read as stored in the Configuration element, with the type's default (false,
    /// 0, null) where the attribute is absent, while a real WSUS server reports the values it is
    /// configured with.
    /// </summary>
    class UpdateServerConfiguration : ServerObject, IUpdateServerConfiguration
    {
        public bool UseProxy => Get<bool>();
        public bool AllowProxyCredentialsOverNonSsl => Get<bool>();
        public bool AnonymousProxyAccess => Get<bool>();
        public string ProxyName => Get<string>();
        public int ProxyServerPort => Get<int>();
        public string ProxyUserDomain => Get<string>();
        public string ProxyUserName => Get<string>();
        public bool HasProxyPassword => Get<bool>();
        public bool AllUpdateLanguagesEnabled => Get<bool>();
        public StringCollection GetEnabledUpdateLanguages() => GetList("EnabledUpdateLanguages");
        public bool AutoApproveWsusInfrastructureUpdates => Get<bool>();
        public bool AutoRefreshUpdateApprovals => Get<bool>();
        public bool DownloadExpressPackages => Get<bool>();
        public bool DownloadUpdateBinariesAsNeeded => Get<bool>();
        public bool HostBinariesOnMicrosoftUpdate => Get<bool>();
        public string LocalContentCachePath => Get<string>();
        public string LogDestinations => Get<string>();
        public string LogFilePath => Get<string>();
        public string LogLevel => Get<string>();
        public long LogRolloverFileSizeInBytes => Get<long>();
        public bool SyncFromMicrosoftUpdate => Get<bool>();
        public string UpstreamWsusServerName => Get<string>();
        public int UpstreamWsusServerPortNumber => Get<int>();
        public bool UpstreamWsusServerUseSsl => Get<bool>();
        public bool IsReplicaServer => Get<bool>();
        public TimeSpan ClientEventExpirationTime => Get<TimeSpan>();
        public TimeSpan ExpiredEventDetectionPeriod => Get<TimeSpan>();
        public DateTime LastConfigChange => Get<DateTime>();
        public TimeSpan ServerEventExpirationTime => Get<TimeSpan>();
        public Guid ServerId => Get<Guid>();
        public string TargetingMode => Get<string>();
    }

    class Subscription : ServerObject, ISubscription
    {
        public ISynchronizationInfo GetLastSynchronizationInfo() => Child<SynchronizationInfo>("LastSynchronization");
        public SubscriptionEventCollection GetEventHistory() => new SubscriptionEventCollection().Fill(Children<SubscriptionEvent>("Event"));
        public UpdateCategoryCollection GetUpdateCategories() => new UpdateCategoryCollection().Fill(Children<UpdateCategory>("Category"));
        public UpdateClassificationCollection GetUpdateClassifications() => Server.GetUpdateClassifications(GetIds("UpdateClassifications"));
    }

    class SynchronizationInfo : ServerObject, ISynchronizationInfo
    {
        public DateTime StartTime => Get<DateTime>();
        public DateTime EndTime => Get<DateTime>();
        public SynchronizationError Error => Get<SynchronizationError>();
        public string ErrorText => Get<string>();
        public SynchronizationResult Result => Get<SynchronizationResult>();
        public bool StartedManually => Get<bool>();
        public SynchronizationUpdateErrorInfoCollection UpdateErrors
            => new SynchronizationUpdateErrorInfoCollection().Fill(Children<SynchronizationUpdateErrorInfo>("UpdateError"));
    }

    class SubscriptionEvent : ServerObject, ISubscriptionEvent
    {
        public DateTime CreationDate => Get<DateTime>();
        public string Message => Get<string>();
    }

    class UpdateCategory : ServerObject, IUpdateCategory
    {
        public string Title => Get<string>();
    }

    class UpdateClassification : ServerObject, IUpdateClassification
    {
        public Guid Id => Get<Guid>();
        public string Title => Get<string>();
    }

    class ApprovalRule : ServerObject, IAutomaticUpdateApprovalRule
    {
        public bool Enabled => Get<bool>();
        public UpdateClassificationCollection GetUpdateClassifications() => Server.GetUpdateClassifications(GetIds("UpdateClassifications"));
        public ComputerTargetGroupCollection GetComputerTargetGroups() => Server.GetComputerTargetGroups(GetIds("ComputerTargetGroups"));
    }

    class Update : ServerObject, IUpdate
    {
        public UpdateRevisionId Id => new UpdateRevisionId(Get<Guid>(), 0);
        public string Title => Get<string>();
        public StringCollection KnowledgebaseArticles => GetList();
        public StringCollection SecurityBulletins => GetList();
        public StringCollection ProductTitles => GetList();
        public bool IsApproved => Get<bool>();
        public bool IsLatestRevision => Get<bool>();
        public bool IsSuperseded => Get<bool>();
        public PublicationState PublicationState => Get<PublicationState>();
        public DateTime ArrivalDate => Get<DateTime>();
        public IUpdateClassification GetUpdateClassification() => Server.GetUpdateClassification(Get<Guid>("UpdateClassificationId"));
        public UpdateApprovalCollection GetUpdateApprovals() => new UpdateApprovalCollection().Fill(Children<UpdateApproval>("Approval"));
    }

    class UpdateApproval : ServerObject, IUpdateApproval
    {
        public Guid Id => Get<Guid>();
        public UpdateApprovalAction Action => Get<UpdateApprovalAction>();
        public UpdateApprovalState State => Get<UpdateApprovalState>();
        public DateTime CreationDate => Get<DateTime>();
        public DateTime Deadline => Get<DateTime>();
        public string AdministratorName => Get<string>();
        public IComputerTargetGroup GetComputerTargetGroup() => Server.GetComputerTargetGroup(Get<Guid>("ComputerTargetGroupId"));
    }

    class ComputerTarget : ServerObject, IComputerTarget
    {
        public string Id => Get<string>();
        public string FullDomainName => Get<string>();
        public string IPAddress => Get<string>();
        public DateTime LastReportedStatusTime => Get<DateTime>();
        public DateTime LastSyncTime => Get<DateTime>();
        public OSInfo OSInfo => Child<OSInfo>("OSInfo");
        internal Guid ComputerTargetGroupId => Get<Guid>();
        internal IEnumerable<UpdateInstallationInfo> Installations => Children<UpdateInstallationInfo>("Installation");
        public IComputerTargetGroup GetComputerTargetGroup() => Server.GetComputerTargetGroup(ComputerTargetGroupId);
        public UpdateInstallationInfoCollection GetUpdateInstallationInfoPerUpdate() => new UpdateInstallationInfoCollection().Fill(Installations);
    }

    class ComputerTargetGroup : ServerObject, IComputerTargetGroup
    {
        public Guid Id => Get<Guid>();
        public string Name => Get<string>();

        /// <summary>The All Computers group holds every computer; any other group those that name it.</summary>
        IEnumerable<ComputerTarget> Computers
            => Server.Computers.Where(c => Id == ComputerTargetGroupId.AllComputers || c.ComputerTargetGroupId == Id);

        public ComputerTargetCollection GetComputerTargets() => new ComputerTargetCollection().Fill(Computers);

        /// <summary>For each update on the server, the states of its installation records on this group's computers.</summary>
        public UpdateSummaryCollection GetSummaryPerUpdate()
        {
            List<UpdateInstallationInfo> installations = Computers.SelectMany(c => c.Installations).ToList();
            return new UpdateSummaryCollection().Fill(Server.Updates.Select(u => new UpdateSummary
            {
                UpdateId = u.Id.UpdateId,
                States = installations.Where(i => i.UpdateId == u.Id.UpdateId).Select(i => i.UpdateInstallationState).ToList()
            }));
        }

        /// <summary>For each computer of this group, the states of all its installation records.</summary>
        public UpdateSummaryCollection GetTotalSummaryPerComputerTarget()
            => new UpdateSummaryCollection().Fill(Computers.Select(c => new UpdateSummary
            {
                ComputerTargetId = c.Id,
                States = c.Installations.Select(i => i.UpdateInstallationState).ToList()
            }));
    }

    class UpdateInstallationInfo : ServerObject, IUpdateInstallationInfo
    {
        internal Guid UpdateId => Get<Guid>();
        public UpdateInstallationState UpdateInstallationState => Get<UpdateInstallationState>();
        public IUpdate GetUpdate() => Server.GetUpdate(new UpdateRevisionId(UpdateId, 0));
    }

    class UpdateSummary : IUpdateSummary
    {
        internal List<UpdateInstallationState> States;
        public Guid UpdateId { get; internal set; }
        public string ComputerTargetId { get; internal set; }
        int Count(UpdateInstallationState state) => States.Count(s => s == state);
        public int InstalledCount => Count(UpdateInstallationState.Installed);
        public int InstalledPendingRebootCount => Count(UpdateInstallationState.InstalledPendingReboot);
        public int FailedCount => Count(UpdateInstallationState.Failed);
        public int DownloadedCount => Count(UpdateInstallationState.Downloaded);
        public int NotInstalledCount => Count(UpdateInstallationState.NotInstalled);
        public int NotApplicableCount => Count(UpdateInstallationState.NotApplicable);
        public int UnknownCount => Count(UpdateInstallationState.Unknown);
    }

    class UpdateEvent : ServerObject, IUpdateEvent
    {
        public DateTime CreationDate => Get<DateTime>();
        public string Message => Get<string>();
        public int ErrorCode => Get<int>();
        public InstallationStatus Status => Get<InstallationStatus>();
        public IUpdate GetUpdate() => Server.GetUpdate(new UpdateRevisionId(Get<Guid>("UpdateId"), 0));
        public IComputerTarget GetComputer() => new ComputerTarget { Server = Server, Element = Element.Parent };
    }
}
