/*
 * Connects to the local WSUS server through AdminProxy and writes a plain-text report about it to
 * the console, one section after another. Main wraps Main2 in a single try/catch. Main2 gets the
 * IUpdateServer and hands it to GatherServerInfo, which calls each section method in a fixed order
 * and ends every section with PrintSeparator. The static IsWSUSServer flag is the only state
 * shared between methods, and Main reads it after a failure to choose which message to print. An
 * exception in any section ends the report at that point, because the only handler is in Main.
 */
using System;
using Microsoft.UpdateServices.Administration;

namespace WSUS3_BasicInfo
{
    /// <summary>
    /// Retrieves and displays basic information on a client's WSUS infrastructure.
    /// </summary>
    class WsusInfoReporter
    {
        /// <summary>
        /// Starts false and is set only in Main2, once the server object has been obtained. Main
        /// reads it in its catch block. It is static because Main and Main2 are static methods that
        /// both use it.
        /// </summary>
        static bool IsWSUSServer;
        
        /// <summary>
        /// Runs the entry thread in a single-threaded COM apartment, which the attribute sets for
        /// the process's main thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {            
            // Sections already written stay on the console when an exception ends the run. Any
            // section after the failing one is never printed.
            try
            {
                Main2();
            }
            catch (Exception ex)
            {
                // In this branch the exception's message and stack trace are dropped, and only the
                // one-line notice is shown.
                if (!IsWSUSServer)
                {
                    Console.WriteLine("This machine does not appear to be a WSUS Server. No data collected.");
                }
                // Display information on errors in collecting data.
                else
                {
                    Console.WriteLine("An unexpected error happened during processing.");
                    Console.WriteLine("Exception: " + ex.Message);
                    Console.WriteLine("Stack Trace:");
                    Console.WriteLine(ex.StackTrace);
                }
            }
        }
        
        /// <summary>
        /// Kept apart from Main so that the try/catch there covers both connecting and the whole
        /// report.
        /// </summary>
        static void Main2()
        {
            // Connect to local WSUS server
            IUpdateServer myServer = null;
                      
            // Get a server object representing the WSUS server.
            // The go to code, connect to a local WSUS server on the default port:
            myServer = AdminProxy.GetUpdateServer();
            // Set once the server is reached, so a failure to connect gets the "not a WSUS Server"
            // notice and every exception raised after it is reported by Main with its message and
            // stack trace.
            IsWSUSServer = true;
            // The same server object is passed down to every section method, so all sections query
            // one connection.
            GatherServerInfo(myServer);
        }

        /// <summary>
        /// Writes a blank line and then "===". Every section call in GatherServerInfo is followed
        /// by this, so the report also ends with a separator.
        /// </summary>
        static void PrintSeparator()
        {
            Console.WriteLine();
            Console.WriteLine("===");
        }

        /// <summary>
        /// The order of calls here is the order of sections in the output. Two sections run twice
        /// with different arguments: computers not checking in, first for 7 days and then 30, and
        /// target groups, first with counts only and then with each client listed. Each run reads
        /// the computer list from the server again.
        /// </summary>
        static void GatherServerInfo(IUpdateServer myServer)
        {
            // Get base server OS info
            GetBasicOSInfo();
            PrintSeparator();
            
            // Get basic WSUS Status.
            GetBasicWSUSStatus(myServer);
            PrintSeparator();
            
            // Get any components reporting errors
            GetComponentsWithErrors(myServer);
            PrintSeparator();
            
            // Get basic WSUS Configuration.
            GetWSUSConfiguration(myServer);
            PrintSeparator();
            
            // Get WSUS Subscription history Info.
            GetSubscriptionInfo(myServer);
            PrintSeparator();

            // Get Automatic Approval rules.
            GetAutomaticApprovalRules(myServer);
            PrintSeparator();

            // Get a list of computers that have not checked in a number of days.
            GetComputersNotCheckingIn(myServer, 7);
            PrintSeparator();
            // Any computer shown in the 30-day list also appeared in the 7-day list above, because
            // a time older than 30 days ago is also older than 7 days ago.
            GetComputersNotCheckingIn(myServer, 30);
            PrintSeparator();

            // Now get the list of computers in WSUS computer groups.
            GetTargetGroupList(myServer,false);
            PrintSeparator();
            GetTargetGroupList(myServer,true);  // Include client computer names.
            PrintSeparator();
        }

        // Creates report on how many updates, clients, etc the WSUS server is tracking
        static void GetBasicWSUSStatus(IUpdateServer myServer)
        {
            // A single GetStatus call supplies every count printed below, so all the figures come
            // from the one status object it returns.
            UpdateServerStatus myStatus= myServer.GetStatus();
            // Get basic info on updates.
            Console.WriteLine("  Updates: " + myStatus.UpdateCount);
            // The indented lines sit under the "Updates" total only for layout. The counts are
            // printed as returned, and nothing checks that they add up to the total.
            Console.WriteLine("    Approved Updates: " + myStatus.ApprovedUpdateCount);
            Console.WriteLine("    Not Approved Updates: " + myStatus.NotApprovedUpdateCount);
            Console.WriteLine("    Declined Updates: " + myStatus.DeclinedUpdateCount);
            Console.WriteLine("  Client Computer Count: " + myStatus.ComputerTargetCount);
            Console.WriteLine("  Client Computers Needing Updates: " + myStatus.ComputerTargetsNeedingUpdatesCount);
            Console.WriteLine("  Client Computers with Errors: " + myStatus.ComputerTargetsWithUpdateErrorsCount);
            Console.WriteLine("  Critical/Security Updates Not Approved: " + myStatus.CriticalOrSecurityUpdatesNotApprovedForInstallCount);
            Console.WriteLine("  WSUS Infrastructure Updates Not Approved: " + myStatus.WsusInfrastructureUpdatesNotApprovedForInstallCount);
            Console.WriteLine("  Number of Computer Target Groups: " + myStatus.CustomComputerTargetGroupCount);
            Console.WriteLine("  Expired Updates: " + myStatus.ExpiredUpdateCount);
            Console.WriteLine("  Updates Needed by Computers: " + myStatus.UpdatesNeededByComputersCount);
            Console.WriteLine("  Updates Needing Files: " + myStatus.UpdatesNeedingFilesCount);
        }
        
        // Print out basic OS info
        static void GetBasicOSInfo()
        {
            Console.WriteLine("WSUS SERVER INFORMATION:");
            Console.WriteLine();
            // Environment describes the machine running this program, which is the WSUS server
            // itself, since the connection made in Main2 is to the local server.
            Console.WriteLine("Server Name: " + Environment.MachineName);
            Console.WriteLine("WSUS Server OS: " + Environment.OSVersion.ToString());
            Console.WriteLine("WSUS Server OS Service Pack: (unsupported)");
            Console.WriteLine();
            // DateTime.Now is local time, and ToString formats it using the current culture.
            Console.WriteLine("Date of Report: " + DateTime.Now.ToString());
            Console.WriteLine("User Running Report: " + Environment.UserDomainName + "\\" + Environment.UserName);
        }

        static void GetComponentsWithErrors(IUpdateServer myServer)
        {
            Console.WriteLine("COMPONENTS WITH ERRORS");
            Console.WriteLine();

            // Returns the names of server components that are in an error state, one string per
            // component.
            System.Collections.Specialized.StringCollection errorComponents = myServer.GetComponentsWithErrors();
            // An empty collection prints "None." so the section is never left blank.
            if (errorComponents.Count > 0)
            {
                foreach (string strComponent in errorComponents)
                {
                    Console.WriteLine( "  " + strComponent);
                }
               
            }
            else
            {
                Console.WriteLine("  None.");
            }
        }

        // Prints out WSUS server's configuration.
        static void GetWSUSConfiguration(IUpdateServer myServer)
        {
            Console.WriteLine("WSUS SERVER CONFIGURATION INFORMATION");
            Console.WriteLine();

            // One configuration object supplies every setting printed in this section.
            IUpdateServerConfiguration myConfig = myServer.GetConfiguration();
            Console.WriteLine("Proxy Settings:");
            Console.WriteLine("  Use Proxy: " + myConfig.UseProxy);
            // Concatenation would call ToString on its own, so the explicit call gives the same
            // text as the other lines.
            Console.WriteLine("  Allow Proxy Credentials to be sent over non-SSL links: " + myConfig.AllowProxyCredentialsOverNonSsl.ToString());
            Console.WriteLine("  Anonymous Proxy Access: " + myConfig.AnonymousProxyAccess);
            Console.WriteLine("  Proxy Name: " + myConfig.ProxyName);
            Console.WriteLine("  Proxy Server Port: " + myConfig.ProxyServerPort);
            Console.WriteLine("  Proxy User Domain:" + myConfig.ProxyUserDomain);
            Console.WriteLine("  Proxy User Name: " + myConfig.ProxyUserName);
            Console.WriteLine("  Has Proxy Password: " + myConfig.HasProxyPassword);
            Console.WriteLine();
            Console.WriteLine("Updates Settings:");
            Console.WriteLine("  All Update Languages Enabled: " + myConfig.AllUpdateLanguagesEnabled);
            System.Collections.Specialized.StringCollection myStrCollection;
            // Languages are written on a single line, each followed by a space. When none are
            // enabled, the label is printed with nothing after it.
            myStrCollection = myConfig.GetEnabledUpdateLanguages();
            Console.Write("  Enabled Update Languages: ");
            foreach (string strLanguage in myStrCollection)
            {
                Console.Write(strLanguage + " ");
            }
            Console.WriteLine(); // New line, the following returns true/false not new line.
            Console.WriteLine("  Auto Approve WSUS Infrastructure Updates: " +myConfig.AutoApproveWsusInfrastructureUpdates );
            Console.WriteLine("  Auto Refresh Update Approvals: " + myConfig.AutoRefreshUpdateApprovals);
            Console.WriteLine("  Download Express Packages: " + myConfig.DownloadExpressPackages);
            Console.WriteLine("  Download Update Binaries As Needed: " + myConfig.DownloadUpdateBinariesAsNeeded);
            Console.WriteLine("  Host Binaries on Microsoft Update: " + myConfig.HostBinariesOnMicrosoftUpdate);
            Console.WriteLine("  Local Content Cache Path: " + myConfig.LocalContentCachePath);
            Console.WriteLine();
            Console.WriteLine("Log Settings:");
            // Enum-typed settings such as LogDestinations, LogLevel and TargetingMode print their
            // enum names, because concatenation calls ToString on them.
            Console.WriteLine("  Log Destinations: " + myConfig.LogDestinations);
            Console.WriteLine("  Log File Path: " + myConfig.LogFilePath);
            Console.WriteLine("  Log Level: " + myConfig.LogLevel);
            Console.WriteLine("  Log Rollover File Size (bytes): " + myConfig.LogRolloverFileSizeInBytes);
            Console.WriteLine();
            Console.WriteLine("Synch Settings:");
            Console.WriteLine("  Synch From Microsoft Update: " + myConfig.SyncFromMicrosoftUpdate);            
            Console.WriteLine("  Upstream WSUS Server Name: " + myConfig.UpstreamWsusServerName);
            Console.WriteLine("  Upstream WSUS Server Port: " + myConfig.UpstreamWsusServerPortNumber);
            Console.WriteLine("  Upstream WSUS Server, Use SSL: " + myConfig.UpstreamWsusServerUseSsl);
            Console.WriteLine("  Is Replica Server: " + myConfig.IsReplicaServer);
            Console.WriteLine();
            Console.WriteLine("Miscellaneous Settings:");
            Console.WriteLine("  Client Event Expiration Time: " + myConfig.ClientEventExpirationTime);
            Console.WriteLine("  Expired Event Detection Period: " + myConfig.ExpiredEventDetectionPeriod);
            Console.WriteLine("  Last Configuration Change: " + myConfig.LastConfigChange);
            Console.WriteLine("  Server Event Expiration Time: " + myConfig.ServerEventExpirationTime);
            Console.WriteLine("  Server ID: " + myConfig.ServerId);
            Console.WriteLine("  Targeting Mode: " + myConfig.TargetingMode);
        }

        // Prints the server's subscription and synchronization information.
        static void GetSubscriptionInfo(IUpdateServer myServer)
        {
            Console.WriteLine("WSUS SUBSCRIPTION INFORMATION");
            Console.WriteLine();
            // The one subscription object is used three times: for the last synchronization, for
            // the event history, and for the subscribed categories and classifications.
            ISubscription mySubscription = myServer.GetSubscription();

            ISynchronizationInfo lastSyncInfo = mySubscription.GetLastSynchronizationInfo();
            Console.WriteLine("Last synch start time: " + lastSyncInfo.StartTime);
            Console.WriteLine("Last synch end time: " + lastSyncInfo.EndTime);
            Console.WriteLine("Last synch error: " + lastSyncInfo.Error);
            Console.WriteLine("Last synch error text: " + lastSyncInfo.ErrorText);
            Console.WriteLine("Last synch result: " + lastSyncInfo.Result);
            Console.WriteLine("Last synch was manual: " + lastSyncInfo.StartedManually);
            // Holds per-update failures from the last synchronization. The check below uses both
            // this collection and the overall Result.
            SynchronizationUpdateErrorInfoCollection lastSyncErrors = lastSyncInfo.UpdateErrors;
            // An empty error collection from a synchronization that did not fail is taken to mean
            // it received every update.
            if (lastSyncErrors.Count < 1 && lastSyncInfo.Result != SynchronizationResult.Failed)
                Console.WriteLine("Last synch got all updates!");
            else
            {
                // This branch also runs when Result is Failed but the collection is empty. In that
                // case the heading prints with no entries under it.
                Console.WriteLine("Last synch failed to get updates:");
                foreach (SynchronizationUpdateErrorInfo er in lastSyncErrors)
                {
                    // Each error carries only an UpdateId, so the update is fetched from the
                    // server to get a readable Title to print.
                    IUpdate myUpdate = myServer.GetUpdate(er.UpdateId);
                    Console.WriteLine("  Update ID: " + myUpdate.Title);
                    Console.WriteLine("  Error : " + er.Error);
                    Console.WriteLine("  Error Text: " + er.ErrorText);
                }
            }
            Console.WriteLine();

            Console.WriteLine("WSUS SUBSCRIPTION HISTORY");
            Console.WriteLine();
            // Events print in the order the collection returns them, as creation date followed by
            // message. An empty history prints nothing under its heading.
            SubscriptionEventCollection mySubEvents = mySubscription.GetEventHistory();
            foreach (ISubscriptionEvent mySubEvent in mySubEvents)
            {
                Console.WriteLine("  " + mySubEvent.CreationDate + " " + mySubEvent.Message);
            }
            // Printed straight after the last history event, with no blank line between them.
            Console.WriteLine("SUBSCRIPTIONS:");
            Console.WriteLine("  UPDATE CATEGORIES:");
            // Titles of the categories and classifications the subscription covers, one per line,
            // with no "none" line when a list is empty.
            foreach (IUpdateCategory myUpdateCat in mySubscription.GetUpdateCategories())
            {
                Console.WriteLine("    " + myUpdateCat.Title);
            }
            Console.WriteLine("  UPDATE CLASSIFICATIONS");
            foreach (IUpdateClassification myUpdateClass in mySubscription.GetUpdateClassifications())
            {
                Console.WriteLine("    " + myUpdateClass.Title);
            }
        }

        // Gets a list of update that need to be installed.
        static void GetComputersThatNeedUpdates(IUpdateServer myServer)
        {
            // For every computer known to the server, prints its name and IP address, then each
            // update whose state is neither Installed nor NotApplicable, prefixed with the state's
            // enum name.
            Console.WriteLine("COMPUTERS THAT NEED UPDATES:");
            Console.WriteLine();
            ComputerTargetCollection myClients = myServer.GetComputerTargets();
            foreach (IComputerTarget myClient in myClients)
            {
                Console.WriteLine("  Computer: " + myClient.FullDomainName);
                Console.WriteLine("  IP Address: " + myClient.IPAddress);
                // Gives one installation record per update for this computer. The records are then
                // filtered by state below.
                UpdateInstallationInfoCollection myComputerUpdateInfo = myClient.GetUpdateInstallationInfoPerUpdate();
                foreach (IUpdateInstallationInfo myClientInstallationInfo in myComputerUpdateInfo)
                {
                    // The update is fetched for every record, including ones the condition below
                    // skips, because its Title is needed only for printing.
                    IUpdate myUpdate = myClientInstallationInfo.GetUpdate();
                    if (myClientInstallationInfo.UpdateInstallationState != UpdateInstallationState.Installed &&
                        myClientInstallationInfo.UpdateInstallationState != UpdateInstallationState.NotApplicable)
                    {
                        Console.WriteLine("    " + 
                            myClientInstallationInfo.UpdateInstallationState +": " + 
                            myUpdate.Title);
                    }
                }
            }
        }
        
        /// <summary>
        /// Prints two rules with the same layout: the install approval rule first, then the scan
        /// approval rule. The variables myApproveRule, myClasses and myGroups are reused for the
        /// second rule.
        /// </summary>
        static void GetAutomaticApprovalRules(IUpdateServer myServer)
        {
            Console.WriteLine("AUTOMATIC APPROVAL RULES");
            IAutomaticUpdateApprovalRule myApproveRule = myServer.GetInstallApprovalRule();
            Console.WriteLine("Is enabled: " + myApproveRule.Enabled);
            Console.WriteLine();
            Console.Write("  Update Classifications: ");
            UpdateClassificationCollection myClasses = myApproveRule.GetUpdateClassifications();
            // Classification titles go on the label's line, separated by spaces. An empty
            // collection prints "none" so the line is always finished.
            if (myClasses.Count > 0)
            {
                foreach (IUpdateClassification myClass in myClasses)
                {
                    Console.Write(myClass.Title + " ");
                }
                Console.WriteLine();
            }
            else
            {
                Console.WriteLine("none");
            }
            Console.Write("  Computer Groups: ");
            ComputerTargetGroupCollection myGroups = myApproveRule.GetComputerTargetGroups();
            // Same pattern for computer groups, this time using each group's Name.
            if (myGroups.Count > 0)
            {
                foreach (IComputerTargetGroup myGroup in myGroups)
                {
                    Console.Write(myGroup.Name + " ");
                }
                Console.WriteLine();
            }
            else
            {
                Console.WriteLine("none");
            }
            Console.WriteLine();

            Console.WriteLine("AUTOMATIC SCAN RULES");
            // From here, the variables declared above are overwritten with the scan rule's values.
            // The output below therefore repeats the same block for the second rule.
            myApproveRule = myServer.GetScanApprovalRule();
            Console.WriteLine("Is enabled: " + myApproveRule.Enabled);
            Console.WriteLine();
            Console.Write("  Update Classifications: ");
            myClasses = myApproveRule.GetUpdateClassifications();
            if (myClasses.Count > 0)
            {
                foreach (IUpdateClassification myClass in myClasses)
                {
                    Console.Write(myClass.Title + " ");
                }
                Console.WriteLine();
            }
            else
            {
                Console.WriteLine("none");
            }
            Console.Write("  Computer Groups: ");
            myGroups = myApproveRule.GetComputerTargetGroups();
            if (myGroups.Count > 0)
            {
                foreach (IComputerTargetGroup myGroup in myGroups)
                {
                    Console.Write(myGroup.Name + " ");
                }
                Console.WriteLine();
            }
            else
            {
                Console.WriteLine("none");
            }
        }

        // Get a list of computers that have not checked into the server for a specified time period.
        static void GetComputersNotCheckingIn(IUpdateServer myServer, int numDays)
        {
            // The cutoff is the current local time minus numDays. For example, numDays 7 gives the
            // moment exactly seven days before now, so a computer that last reported eight days
            // ago is listed.
            DateTime cutOff_Date = DateTime.Now;
            cutOff_Date = cutOff_Date.AddDays(-numDays);
            Console.WriteLine("COMPUTERS THAT HAVE NOT CONTACTED THE WSUS SERVER FOR " + numDays + " DAYS OR MORE (since " + cutOff_Date.ToString() + "):");
            Console.WriteLine();
            ComputerTargetCollection myClients = myServer.GetComputerTargets();
            // Counting matches decides the closing line: "None" when it stays zero, otherwise
            // "Total:" with the count.
            int myCounter = 0;  // Counts the number of matches - used with the foreach that tests all the computers.
            foreach (IComputerTarget myClient in myClients)
            {
                // The comparison is strictly earlier than the cutoff, so a report time exactly
                // equal to the cutoff is not listed.
                if (myClient.LastReportedStatusTime < cutOff_Date)
                {
                    Console.WriteLine("  " + myClient.FullDomainName + " last checked in: " + myClient.LastReportedStatusTime);
                    myCounter = myCounter + 1; // Count the number of found matches.
                }
            }
            if (myCounter == 0)
                Console.WriteLine("  None");
            else
                Console.WriteLine("  Total: " + myCounter);
        }

        /// <summary>
        /// Gets a list of WSUS computer target groups, and their sub-clients.
        /// This code only works with WSUS 3.x
        /// </summary>
        /// <param name="myServer">WSUS Server to connect to</param>
        /// <param name="ListComputersInGroup">Should the client computers also be listed? True or false.</param>
        static void GetTargetGroupList(IUpdateServer myServer, bool ListComputersInGroup)
        {
            // The flag selects both the heading and whether per-computer lines are printed. The
            // group name and computer count appear in both modes.
            if (ListComputersInGroup == false)
            {
                Console.WriteLine("COMPUTER TARGETING GROUPS:");
            }
            else
            {
                Console.WriteLine("CLIENT COMPUTER LIST");
            }
            Console.WriteLine();
            ComputerTargetGroupCollection myGroupCollection = myServer.GetComputerTargetGroups();
            // With no groups on the server, "None" is the only line under the heading.
            if (myGroupCollection.Count == 0)
            {
                Console.WriteLine("  None");
            }
            else
            {
                foreach (IComputerTargetGroup myGroup in myGroupCollection)
                {
                    Console.WriteLine("  Target Group: " + myGroup.Name);
                    // The group's computers are fetched in both modes, because their count is
                    // printed even when the computers themselves are not listed.
                    ComputerTargetCollection myClientComputers = myGroup.GetComputerTargets();
                    Console.WriteLine("    Number of computers in group: " + myClientComputers.Count);
                    if (ListComputersInGroup == true)
                    {
                        foreach (IComputerTarget myClient in myClientComputers)
                        {
                            // The writes from here to the WriteLine that closes them build one
                            // line per computer. For example, build 7601, version 6.1 and service
                            // pack 1.0 end the line with " (7601:6.1SP1.0)"; "SP" follows the
                            // minor version with no space.
                            Console.Write("    Computer: " + myClient.FullDomainName);
                            Console.Write("  (" + myClient.IPAddress);
                            Console.Write( ") Stats:" + myClient.LastReportedStatusTime.ToString());
                            Console.Write(" Sync:" + myClient.LastSyncTime.ToString());
                            Console.Write(" (" + myClient.OSInfo.Version.Build);
                            Console.Write(":" + myClient.OSInfo.Version.Major + "." + myClient.OSInfo.Version.Minor);
                            Console.Write("SP" + myClient.OSInfo.Version.ServicePackMajor + "." + myClient.OSInfo.Version.ServicePackMinor);
                            Console.WriteLine(")");
                        }
                    }
                    // Closes each group's block, whether or not its computers were listed.
                    Console.WriteLine("  =======");
                }
            }
        }
    }
}
