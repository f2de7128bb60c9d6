using System;
using Microsoft.UpdateServices.Administration;
using System.Collections.Specialized;

namespace WSUS_BasicInfo
{
    class WsusReport
    {
        /// <summary>
        /// Shared between Main2, which sets it once the server object is obtained, and Main's catch
        /// block, which reads it to pick one of its two messages. It starts false and nothing
        /// resets it.
        /// </summary>
        static bool IsWSUSServer = false; 
        [STAThread]
        
        static void Main(string[] args)
        {
                // Any exception from any report section propagates up to here, so one failing
                // section ends the whole report. Lines already written by earlier sections stay on
                // the console, followed by one of the two messages below.
                try
                {
                    Main2();
                }
                catch
                {
                    // Silent exception handler so report doesn't blow up.
                    if (!IsWSUSServer)
                        Console.WriteLine("This machine does not appear to be a WSUS Server. No data collected.");
                    else
                        Console.WriteLine("An unexpected error happened during processing.");
                    return;
                }
        }

        /// <summary>
        /// Connects through AdminProxy.GetUpdateServer and hands the resulting server object to
        /// GatherServerInfo, which every section below reads from.
        /// </summary>
        static private void Main2()
        {
            IUpdateServer myServer = null;
            myServer = AdminProxy.GetUpdateServer();
            // Set once the server is reached so the catch can tell the two failures apart: if
            // GetUpdateServer throws, or Main2 cannot be compiled on a machine without the WSUS
            // API assemblies, the flag is still false and the "not a WSUS Server" message prints.
            IsWSUSServer = true; // Assume this for now.
            GatherServerInfo(myServer);
        }

        /// <summary>
        /// Writes an empty line and then the "===" marker, so every section ends visually apart
        /// from the next.
        /// </summary>
        static private void PrintSeparator()
        {
            // Use this method for clean output.
            Console.WriteLine();
            Console.WriteLine("===");
        }


        /// <summary>
        /// Runs the report sections in a fixed order, each followed by a separator. Nothing is
        /// caught here: if one section throws, none of the later sections print. The
        /// not-checking-in section runs twice, with 7 and then 30 days, and the group list runs
        /// twice, first with counts only and then with every computer listed.
        /// </summary>
        static private void GatherServerInfo(IUpdateServer myServer)
        {
            GetBasicOSInfo();
            PrintSeparator();
            GetBasicWSUSStatus(myServer);
            PrintSeparator();
            GetComponentsWithErrors(myServer);
            PrintSeparator();
            GetWSUSConfiguration(myServer);
            PrintSeparator();
            GetSubscriptionInfo(myServer);
            PrintSeparator();
            GetAutomaticApprovalRules(myServer);
            PrintSeparator();
            GetComputersNotCheckingIn(myServer, 7);
            PrintSeparator();
            GetComputersNotCheckingIn(myServer, 30);
            PrintSeparator();
            GetTargetGroupList(myServer, false);
            PrintSeparator();
            GetTargetGroupList(myServer, true);
            PrintSeparator();
            
        }

        /// <summary>
        /// All counts come from the single status object returned by one GetStatus call, so they
        /// describe one snapshot of the server rather than separate queries.
        /// </summary>
        static private void GetBasicWSUSStatus(IUpdateServer myServer)
            { UpdateServerStatus mystatus = myServer.GetStatus();
            Console.WriteLine("  Updates: " + mystatus.UpdateCount.ToString());
            Console.WriteLine("    Approved Updates: " + mystatus.ApprovedUpdateCount.ToString());
            Console.WriteLine("    Not Approved Updates: " + mystatus.NotApprovedUpdateCount.ToString());
            Console.WriteLine("    Declined Updates: " + mystatus.DeclinedUpdateCount.ToString());
            Console.WriteLine("  Client Computer Count: " + mystatus.ComputerTargetCount.ToString());
            Console.WriteLine("  Client Computers Needing Updates: " + mystatus.ComputerTargetsNeedingUpdatesCount.ToString());
            Console.WriteLine("  Client Computers with Errors: " + mystatus.ComputerTargetsWithUpdateErrorsCount.ToString());
            Console.WriteLine("  Critical/Security Updates Not Approved: " + mystatus.CriticalOrSecurityUpdatesNotApprovedForInstallCount.ToString());
            Console.WriteLine("  WSUS Infrastructure Updates Not Approved: " + mystatus.WsusInfrastructureUpdatesNotApprovedForInstallCount.ToString());
            Console.WriteLine("  Number of Computer Target Groups: " + mystatus.CustomComputerTargetGroupCount.ToString());
            Console.WriteLine("  Expired Updates: " + mystatus.ExpiredUpdateCount.ToString());
            Console.WriteLine("  Updates Needed by Computers: " + mystatus.UpdatesNeededByComputersCount.ToString());
            Console.WriteLine("  Updates Needing Files: " + mystatus.UpdatesNeedingFilesCount.ToString());
        }

        /// <summary>
        /// Makes no server call and prints only local machine facts from System.Environment. The
        /// date uses DateTime.Now, so it is local time in the current culture's format.
        /// </summary>
        static private void GetBasicOSInfo()
        {
            Console.WriteLine("WSUS SERVER INFORMATION:");
            Console.WriteLine();
            Console.WriteLine("Server Name: " + System.Environment.MachineName);
            Console.WriteLine("WSUS Server OS: " + System.Environment.OSVersion.ToString());
            Console.WriteLine("WSUS Server OS Service Pack: (unsupported)");
            Console.WriteLine();
            Console.WriteLine("Date of Report: " + System.DateTime.Now.ToString());
            // Domain and user name are joined with a single backslash, e.g. CONTOSO\admin.
            Console.WriteLine("User Running Report: " + System.Environment.UserDomainName + "\\" + System.Environment.UserName);
        }

        /// <summary>
        /// The Count test decides between listing each component name and printing "None.". The
        /// else binds to the if, because the foreach with its braces forms the whole if branch.
        /// </summary>
        static private void GetComponentsWithErrors(IUpdateServer myServer)
        {
            Console.WriteLine("COMPONENTS WITH ERRORS");
            Console.WriteLine();
            StringCollection mysc = myServer.GetComponentsWithErrors();
            if (mysc.Count > 0)
                foreach (String mys in mysc)
                {
                    Console.WriteLine("  " + mys);
                }
            else
                Console.WriteLine("  None.");
        }

        static private void GetWSUSConfiguration(IUpdateServer myServer)
        {
            Console.WriteLine("WSUS SERVER CONFIGURATION INFORMATION");
            Console.WriteLine();
            // Every line in this section reads from this one configuration object. Concatenating
            // bool or enum values uses their ToString, so they print as e.g. "True" or the enum
            // member name.
            IUpdateServerConfiguration myconfig = myServer.GetConfiguration();
            Console.WriteLine("Proxy Settings:");
            Console.WriteLine("  Use Proxy: " + myconfig.UseProxy.ToString());
            Console.WriteLine("  Allow Proxy Credentials to be sent over non-SSL links: " + myconfig.AllowProxyCredentialsOverNonSsl.ToString());
            Console.WriteLine("  Anonymous Proxy Access: " + myconfig.AnonymousProxyAccess.ToString());
            Console.WriteLine("  Proxy Name: " + myconfig.ProxyName);
            Console.WriteLine("  Proxy Server Port: " + myconfig.ProxyServerPort.ToString());
            Console.WriteLine("  Proxy User Domain:" + myconfig.ProxyUserDomain);
            Console.WriteLine("  Proxy User Name: " + myconfig.ProxyUserName);
            Console.WriteLine("  Has Proxy Password: " + myconfig.HasProxyPassword.ToString());
            Console.WriteLine();
            Console.WriteLine("Updates Settings:");
            Console.WriteLine("  All Update Languages Enabled: " + myconfig.AllUpdateLanguagesEnabled);
            // The language codes are written on one line, each followed by a space. If the
            // collection is empty, only the label appears before the WriteLine ends the line.
            StringCollection mysc = myconfig.GetEnabledUpdateLanguages();
            Console.Write("  Enabled Update Languages: ");
            foreach (string myst in mysc)
            {
                Console.Write(myst + " ");
            }
            Console.WriteLine();
            Console.WriteLine("  Auto Approve WSUS Infrastructure Updates: " + myconfig.AutoApproveWsusInfrastructureUpdates);
            Console.WriteLine("  Auto Refresh Update Approvals: " + myconfig.AutoRefreshUpdateApprovals);
            Console.WriteLine("  Download Express Packages: " + myconfig.DownloadExpressPackages);
            Console.WriteLine("  Download Update Binaries As Needed: " + myconfig.DownloadUpdateBinariesAsNeeded);
            Console.WriteLine("  Host Binaries on Microsoft Update: " + myconfig.HostBinariesOnMicrosoftUpdate);
            Console.WriteLine("  Local Content Cache Path: " + myconfig.LocalContentCachePath);
            Console.WriteLine();
            
            Console.WriteLine("Log Settings:");
            // The section headers group the settings under Log, Synch and Miscellaneous headings.
            // The values are printed exactly as the configuration object returns them, with no
            // conversion apart from string concatenation.
            Console.WriteLine("  Log Destinations: " + myconfig.LogDestinations);
            Console.WriteLine("  Log File Path: " +myconfig.LogFilePath);
            Console.WriteLine("  Log Level: " + myconfig.LogLevel);
            Console.WriteLine("  Log Rollover File Size (bytes): " + myconfig.LogRolloverFileSizeInBytes);
            Console.WriteLine();
            Console.WriteLine("Synch Settings:");
            Console.WriteLine("  Synch From Microsoft Update: " + myconfig.SyncFromMicrosoftUpdate);
            Console.WriteLine("  Upstream WSUS Server Name: " + myconfig.UpstreamWsusServerName);
            Console.WriteLine("  Upstream WSUS Server Port: " + myconfig.UpstreamWsusServerPortNumber);
            Console.WriteLine("  Upstream WSUS Server, Use SSL: " + myconfig.UpstreamWsusServerUseSsl);
            Console.WriteLine("  Is Replica Server: " + myconfig.IsReplicaServer); 

            Console.WriteLine();
            Console.WriteLine("Miscellaneous Settings:");
            Console.WriteLine("  Client Event Expiration Time: " + myconfig.ClientEventExpirationTime);
            Console.WriteLine("  Expired Event Detection Period: " + myconfig.ExpiredEventDetectionPeriod);
            Console.WriteLine("  Last Configuration Change: " + myconfig.LastConfigChange);
            Console.WriteLine("  Server Event Expiration Time: " + myconfig.ServerEventExpirationTime);
            Console.WriteLine("  Server ID: " + myconfig.ServerId);
            Console.WriteLine("  Targeting Mode: " + myconfig.TargetingMode);

        }



        static private void GetSubscriptionInfo(IUpdateServer myServer)
        {

            Console.WriteLine("WSUS SUBSCRIPTION INFORMATION");
            Console.WriteLine();
            // The subscription object is reused below for the last synchronization, the event
            // history, and the subscribed categories and classifications.
            ISubscription mysub = myServer.GetSubscription();
            ISynchronizationInfo mysynchinfo = mysub.GetLastSynchronizationInfo();
            Console.WriteLine("Last synch start time: " + mysynchinfo.StartTime.ToString());
            Console.WriteLine("Last synch end time: " + mysynchinfo.EndTime.ToString());
            Console.WriteLine("Last synch error: " + mysynchinfo.Error.ToString());
            Console.WriteLine("Last synch error text: " + mysynchinfo.ErrorText);
            Console.WriteLine("Last synch result: " + mysynchinfo.Result.ToString());
            Console.WriteLine("Last synch was manual: " + mysynchinfo.StartedManually.ToString());
            SynchronizationUpdateErrorInfoCollection myupdateerrors = mysynchinfo.UpdateErrors;
            // An empty error collection from a synchronization that did not fail is taken to mean
            // every update was fetched in it.
            if (myupdateerrors.Count < 1 && mysynchinfo.Result != SynchronizationResult.Failed)
                Console.WriteLine("Last synch got all updates!");
            else
            {
                // This branch is reached either when some updates failed or when the
                // synchronization result is Failed. A Failed result with an empty error collection
                // prints this header with no entries under it.
                Console.WriteLine("Last synch failed to get updates:");
                foreach (SynchronizationUpdateErrorInfo myupdateerr in myupdateerrors)
                {
                    // Each failed entry costs one extra server lookup, turning its UpdateId into
                    // an update object so the line can show that update's title.
                    IUpdate myupdate = myServer.GetUpdate(myupdateerr.UpdateId);
                    Console.WriteLine("  Update ID: " + myupdate.Title);
                    Console.WriteLine("  Error : " + myupdateerr.Error.ToString());
                    Console.WriteLine("  Error Text: " + myupdateerr.ErrorText);
                }
            }

            Console.WriteLine();
            Console.WriteLine("WSUS SUBSCRIPTION HISTORY");
            Console.WriteLine();
            // Prints one line per subscription event, with the creation date before the message,
            // in the order the collection returns them.
            SubscriptionEventCollection myhistory = mysub.GetEventHistory();
            foreach (ISubscriptionEvent myevent in myhistory)
            {
                Console.WriteLine("  " + myevent.CreationDate + " " + myevent.Message);
            }
            // Categories and classifications are listed one per line under their sub-headings. An
            // empty collection leaves its heading with nothing under it.
            Console.WriteLine("SUBSCRIPTIONS:");
            Console.WriteLine("  UPDATE CATEGORIES:");
            UpdateCategoryCollection mycol = mysub.GetUpdateCategories();
                foreach (IUpdateCategory mycat in mycol)
                {
                    Console.WriteLine("    " + mycat.Title);
                }
            Console.WriteLine("  UPDATE CLASSIFICATIONS");
            UpdateClassificationCollection mycol2 = mysub.GetUpdateClassifications();
            foreach (IUpdateClassification myclass in mycol2)
            {
                Console.WriteLine("    " + myclass.Title);
            }

        }


        /// <summary>
        /// Lists every computer target with its name and IP address. It then prints only those
        /// per-update entries whose state is neither NotApplicable nor Installed, each shown as its
        /// state followed by the update title.
        /// </summary>
        static private void GetComputersThatNeedUpdates(IUpdateServer myServer)
        {
            Console.WriteLine("COMPUTERS THAT NEED UPDATES:");
            Console.WriteLine();

            ComputerTargetCollection mycol = myServer.GetComputerTargets();
            foreach (IComputerTarget mycomputertarget in mycol)
            {
                Console.WriteLine("  Computer: " + mycomputertarget.FullDomainName);
                Console.WriteLine("  IP Address: " + mycomputertarget.IPAddress);
                
                UpdateInstallationInfoCollection mysc = mycomputertarget.GetUpdateInstallationInfoPerUpdate();
                
                foreach (IUpdateInstallationInfo myinfo in mysc)
                {
                    // The update is fetched for every installation entry before the state filter
                    // runs, including entries that are then skipped.
                    IUpdate myupdate = myinfo.GetUpdate();
                    if ((myinfo.UpdateInstallationState != UpdateInstallationState.NotApplicable) & (myinfo.UpdateInstallationState != UpdateInstallationState.Installed))
                    {
                        Console.WriteLine("    " + myinfo.UpdateInstallationState + ": " + myupdate.Title);
                    }
                }
            }
        }

        /// <summary>
        /// Prints the install approval rule and then the scan rule in the same layout. Each list is
        /// written on one line with Console.Write, and either a WriteLine or the "none" text ends
        /// that line.
        /// </summary>
        static private void GetAutomaticApprovalRules(IUpdateServer myServer)
        {
            Console.WriteLine("AUTOMATIC APPROVAL RULES");
            IAutomaticUpdateApprovalRule myapproveinstalls = myServer.GetInstallApprovalRule();
            Console.WriteLine("Is enabled: " + myapproveinstalls.Enabled.ToString());
            Console.WriteLine();
            Console.Write("  Update Classifications: ");
            
            UpdateClassificationCollection myclassesinstall = myapproveinstalls.GetUpdateClassifications();
            // With an empty collection, "none" is written right after the label, which completes
            // the line the label started.
            if (myclassesinstall.Count > 0)
            {
                foreach (IUpdateClassification myclass in myclassesinstall)
                {
                    Console.Write(myclass.Title + " ");
                }
                Console.WriteLine();
            }
            else
                Console.WriteLine("none"); // No Update classification.

            Console.Write("  Computer Groups: ");
            ComputerTargetGroupCollection mycomputergroupsinstall = myapproveinstalls.GetComputerTargetGroups();
            if (mycomputergroupsinstall.Count > 0)
            {
                foreach (IComputerTargetGroup mycompgroup in mycomputergroupsinstall)
                {
                    Console.Write(mycompgroup.Name + " ");
                }
                Console.WriteLine();
            }
            else
            Console.WriteLine("none"); // No Computer Group.
           

            Console.WriteLine();
            Console.WriteLine("AUTOMATIC SCAN RULES");
            // Same steps as the install rule above, applied to the rule returned by
            // GetScanApprovalRule.
            IAutomaticUpdateApprovalRule myapprovescans = myServer.GetScanApprovalRule();
            Console.WriteLine("Is enabled: " + myapprovescans.Enabled.ToString());
            Console.WriteLine();
            Console.Write("  Update Classifications: ");
            UpdateClassificationCollection myclassesscans = myapprovescans.GetUpdateClassifications();
            if (myclassesscans.Count > 0)
            {
                foreach (IUpdateClassification myclass in myclassesscans)
                {
                    Console.Write(myclass.Title + " ");
                }
                Console.WriteLine();
            }
            else
                Console.WriteLine("none"); // No Update classification.

            Console.Write("  Computer Groups: ");
            ComputerTargetGroupCollection mycomputergroupsscans = myapprovescans.GetComputerTargetGroups();
            if (mycomputergroupsscans.Count > 0)
            {
                foreach (IComputerTargetGroup mycompgroup in mycomputergroupsscans)
                {
                    Console.Write(mycompgroup.Name + " ");
                }
                Console.WriteLine();
            }
            else
                Console.WriteLine("none"); // No Computer Group.
        }

        /// <summary>
        /// Reports computers whose last status report is strictly earlier than a cutoff of now
        /// minus numDays. For example, run at noon on the 10th with numDays 7, the cutoff is noon
        /// on the 3rd, and a computer last seen at 11:00 on the 3rd is listed. Each call fetches
        /// the full computer target list again.
        /// </summary>
        static private void GetComputersNotCheckingIn(IUpdateServer myServer, Int32 numDays)
        {
            DateTime myday = DateTime.Now;
            myday = myday.AddDays(-numDays);
            Console.WriteLine("COMPUTERS THAT HAVE NOT CONTACTED THE WSUS SERVER FOR " + numDays + " DAYS OR MORE (since " + myday.ToString() + "):");
            Console.WriteLine();
            ComputerTargetCollection mycol = myServer.GetComputerTargets();
            // Counts the computers listed so the footer can print "None" when no computer is past
            // the cutoff, or "Total: n" otherwise.
            int numoutput = 0;
            foreach (IComputerTarget mycomputertarget in mycol)
            {
                if (mycomputertarget.LastReportedStatusTime < myday)
                {
                    Console.WriteLine("  " + mycomputertarget.FullDomainName + " last checked in: " + mycomputertarget.LastReportedStatusTime);
                    numoutput++;
                }
            }
            if (numoutput == 0)
                Console.WriteLine("  None");
            else
                Console.WriteLine("  Total: " + numoutput);
        }

        /// <summary>
        /// The flag only changes the heading and whether each computer line is printed. Group names
        /// and per-group counts print in both modes, and so does the "=======" line after every
        /// group.
        /// </summary>
        static private void GetTargetGroupList(IUpdateServer myServer, bool ListComputersInGroup)
        {
            if (!ListComputersInGroup)
                Console.WriteLine("COMPUTER TARGETING GROUPS:");
            else
                Console.WriteLine("CLIENT COMPUTER LIST");

            Console.WriteLine();
            ComputerTargetGroupCollection mygroups = myServer.GetComputerTargetGroups();
            // A server with no target groups prints "None" and skips the loop.
            if (mygroups.Count < 1)
            {
                Console.WriteLine("  None");
            }
            else
            {
                foreach (IComputerTargetGroup mytargetgroup in mygroups)
                {
                    Console.WriteLine("  Target Group: " + mytargetgroup.Name);
                    // Each group's computer collection is fetched once and used both for the count
                    // and for the optional per-computer lines.
                    ComputerTargetCollection mycol = mytargetgroup.GetComputerTargets();
                    Console.WriteLine("    Number of computers in group: " + mycol.Count);
                    // Without braces, only the foreach belongs to this if, so the "=======" line
                    // below runs for every group whatever the flag says.
                    if (ListComputersInGroup)
                        foreach (IComputerTarget mycomputertarget in mycol)
                        {
                            Console.Write("    Computer: " + mycomputertarget.FullDomainName); 
                            // The OS part is built as Build:Major.MinorSP followed by the service
                            // pack numbers. For example, build 7601, version 6.1 and service pack
                            // 1.0 print as "(7601:6.1SP1.0)".
                            Console.WriteLine("  (" + mycomputertarget.IPAddress + ") Stats:" + mycomputertarget.LastReportedStatusTime.ToString() + " Sync:" + mycomputertarget.LastSyncTime.ToString() + " (" + mycomputertarget.OSInfo.Version.Build + ":" + mycomputertarget.OSInfo.Version.Major + "." + mycomputertarget.OSInfo.Version.Minor + "SP" + mycomputertarget.OSInfo.Version.ServicePackMajor + "." + mycomputertarget.OSInfo.Version.ServicePackMinor + ")");                            
                        }
                    Console.WriteLine("  =======");
                }
            }
        }

    }
}
