/*
 * Keeps Windows Firewall allow rules in step with versioned app folders inside a directory named
 * by a text file next to the executable. At start-up it reads that path, starts watching it, exits
 * if a .dead marker exists, and adds any missing rules for each app- subfolder whose suffix is a
 * three-part numeric version. CreateRules builds the rule set for one version, with inbound rules
 * shaped by ConfigureRule. OnFileChange reuses it to add rules for new folders and to drop
 * same-named rules for deleted ones. Rules are matched only by name, and each name embeds the
 * version.
 */
using WindowsFirewallHelper;
using WindowsFirewallHelper.Addresses;
using WindowsFirewallHelper.FirewallRules;

namespace rallavex.update.helper 
{
    public class Worker : BackgroundService
    {
        /// <summary>
        /// Static, so the watcher stays referenced after ExecuteAsync returns and its handlers keep
        /// firing while the process runs.
        /// </summary>
        internal static FileSystemWatcher _watcher { get; set; }
        private readonly ILogger<Worker> _logger;

        public Worker(ILogger<Worker> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Nothing here is awaited, so the method finishes after the initial scan and later work
        /// happens only in watcher events. An empty path, or any failure other than cancellation,
        /// ends the process with exit code 1.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            CreateRules("3.6.7", "test");

            // The whole text of rallavex.helper.config.txt becomes the watched path. A missing or
            // unreadable file yields an empty string, which leads to the else branch.
            string path = LoadTextFile("rallavex.helper.config", AppDomain.CurrentDomain.BaseDirectory,"txt");

            _logger.LogWarning("Service Started with Update Directory: " + path, DateTimeOffset.Now);

            if (path != "")
            {
                _logger.LogWarning("Service Started with Update Directory: " + path, DateTimeOffset.Now);

                try
                {
                    _watcher = new FileSystemWatcher();
                    _watcher.Path = path;
                    // Only file and folder name changes are reported, so creating, deleting or
                    // renaming app- folders raises events.
                    _watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName;
                    _watcher.Filter = "*.*";
                    // All four event kinds go to one handler that branches on ChangeType. Renamed
                    // passes a RenamedEventArgs that carries the new name.
                    _watcher.Changed += (o, e) => OnFileChange(o, e);
                    _watcher.Renamed += (o, e) => OnFileChange(o, e);
                    _watcher.Created += (o, e) => OnFileChange(o, e);
                    _watcher.Deleted += (o, e) => OnFileChange(o, e);
                    // Events are enabled only after Path and the handlers are set. They can then
                    // arrive while the scan below is still running.
                    _watcher.EnableRaisingEvents = true;

                    System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

                    _logger.LogInformation("Worker running at: {time}", DateTimeOffset.Now);
                    //check for the folder and create or add the rules if not already set

                    var directory = new DirectoryInfo(_watcher.Path);

                    // A .dead marker already present stops the process before any rule is added.
                    // Markers that appear later are caught by OnFileChange.
                    var kill = new FileInfo(Path.Join(_watcher.Path, ".dead"));
                    if (kill.Exists)
                    {
                        _logger.LogError("Rallavex Uninstalled, Stopping Service");
                        Environment.Exit(1);
                    }

                    if (directory.Exists)
                    {
                        _logger.LogWarning("Base Directory Exists ");

                        // Only immediate subfolders are scanned. For example, app-3.6.7 gives
                        // version 3.6.7 once its four-character prefix is cut.
                        var subDirectories = directory.GetDirectories();

                        foreach (var subDirectory in subDirectories)
                        {
                            _logger.LogWarning("Sub Directory Found: " + subDirectory.Name);
                            if (subDirectory.Name.StartsWith("app-"))
                            {
                                _logger.LogWarning("Sub Directory is an App Directory: " + subDirectory.Name);

                                var rules = CreateRules(subDirectory.Name.Substring(4), subDirectory.FullName);
                                foreach (var rule in rules)
                                {
                                    // Each candidate is compared by name against every installed
                                    // rule, so a restart adds only the rules that are missing and
                                    // does not duplicate them.
                                    var existingrules = FirewallManager.Instance.Rules;

                                    var exists = false;

                                    foreach (var existingrule in existingrules)
                                    {
                                        if (existingrule.Name == rule.Name)
                                        {
                                            exists = true;
                                        }
                                    }

                                    if (!exists)
                                    {
                                        _logger.LogWarning("Adding Rule: " + rule.Name);
                                        FirewallManager.Instance.Rules.Add(rule);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {

                }
                catch (Exception ex)
                {
                    // An example is the watcher rejecting a path that does not exist; the error is
                    // logged and the process ends.
                    _logger.LogError(ex, "{Message}", ex.Message);
                    Environment.Exit(1);
                }
            }
            else
            {
                _logger.LogError("Path for Rallavex is Not Set");
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Builds the rules for one version folder without installing them: three outbound rules
        /// plus TCP and UDP inbound rules for rallavex.exe and the two executables under
        /// neutron-windows. For example, 3.6.7 gives nine rules, while 3.6 or 3.6.beta give an
        /// empty list, because every part must parse as an int and there must be exactly three.
        /// </summary>
        private List<IFirewallRule> CreateRules(string version, string fullPath) 
        {
            var rules = new List<IFirewallRule>();

            var parts = version.Split(".");
            var numeric = true;
            foreach (var part in parts)
            {
                if (!int.TryParse(part, out _))
                {
                    numeric = false;
                }
            }

            if(parts.Length == 3 & numeric)
            {
                //outbound
                var eoutbound = FirewallManager.Instance.CreateApplicationRule("Rallavex Electron Rule Outbound " + version, FirewallAction.Allow, fullPath + @"\rallavex.exe");
                // Outbound rules only get their direction set and keep the other defaults from
                // CreateApplicationRule.
                eoutbound.Direction = FirewallDirection.Outbound;
                rules.Add(eoutbound);
                var noutbound = FirewallManager.Instance.CreateApplicationRule("Rallavex Neutron Rule Outbound " + version, FirewallAction.Allow, fullPath + @"\neutron-windows\rallavex.neutron.exe");
                noutbound.Direction = FirewallDirection.Outbound;
                rules.Add(noutbound);
                var ffmpegoutbound = FirewallManager.Instance.CreateApplicationRule("Rallavex FFMPEG Rule Outbound " + version, FirewallAction.Allow, fullPath + @"\neutron-windows\ffmpeg.exe");
                ffmpegoutbound.Direction = FirewallDirection.Outbound;
                rules.Add(ffmpegoutbound);

                //inbound
                var einboundtcp = FirewallManager.Instance.CreateApplicationRule("Rallavex Electron Rule Inbound TCP " + version, FirewallAction.Allow, fullPath + @"\rallavex.exe");
                // ConfigureRule changes and returns the same rule object.
                einboundtcp = ConfigureRule(einboundtcp, FirewallProtocol.TCP);
                rules.Add(einboundtcp);
                var einboundudp = FirewallManager.Instance.CreateApplicationRule("Rallavex Electron Rule Inbound UDP " + version, FirewallAction.Allow, fullPath + @"\rallavex.exe");
                einboundudp = ConfigureRule(einboundudp, FirewallProtocol.UDP);
                rules.Add(einboundudp);
                var ninboundtcp = FirewallManager.Instance.CreateApplicationRule("Rallavex Neutron Rule Inbound TCP " + version, FirewallAction.Allow, fullPath + @"\neutron-windows\rallavex.neutron.exe");
                ninboundtcp = ConfigureRule(ninboundtcp, FirewallProtocol.TCP);
                rules.Add(ninboundtcp);
                var ninboundudp = FirewallManager.Instance.CreateApplicationRule("Rallavex Neutron Rule Inbound UDP " + version, FirewallAction.Allow, fullPath + @"\neutron-windows\rallavex.neutron.exe");
                ninboundudp = ConfigureRule(ninboundudp, FirewallProtocol.UDP);
                rules.Add(ninboundudp);
                var ffmpeginboundtcp = FirewallManager.Instance.CreateApplicationRule("Rallavex FFMPEG Rule Inbound TCP " + version, FirewallAction.Allow, fullPath + @"\neutron-windows\ffmpeg.exe");
                ffmpeginboundtcp = ConfigureRule(ffmpeginboundtcp, FirewallProtocol.TCP);
                rules.Add(ffmpeginboundtcp);
                var ffmpeginboundudp = FirewallManager.Instance.CreateApplicationRule("Rallavex FFMPEG Rule Inbound UDP " + version, FirewallAction.Allow, fullPath + @"\neutron-windows\ffmpeg.exe");
                ffmpeginboundudp = ConfigureRule(ffmpeginboundudp, FirewallProtocol.UDP);
                rules.Add(ffmpeginboundudp);
            }

            return rules;
        }

        /// <summary>
        /// Makes the rule an inbound allow rule for one protocol, from any local or remote address,
        /// on any local port. Edge traversal is set only when the rule is the FirewallWASRuleWin7
        /// type; other rule types skip that step.
        /// </summary>
        public IFirewallRule ConfigureRule(IFirewallRule rule, FirewallProtocol protocol)
        {
            rule.Action = FirewallAction.Allow;

            rule.Protocol = protocol;
            rule.Direction = FirewallDirection.Inbound;
            rule.LocalAddresses = new[] { NetworkAddress.Parse("*") };
            rule.RemoteAddresses = new[] { NetworkAddress.Parse("*") };
            rule.LocalPortType = FirewallPortType.All;
            var wasRule = rule as FirewallWASRuleWin7;
            if (wasRule != null)
            {
                wasRule.EdgeTraversalOptions = EdgeTraversalAction.Allow;
            }
            return rule;
        }

        /// <summary>
        /// Returns the full text of folderName/fileName.extension. Any error is logged and
        /// swallowed, and an empty string is returned, so callers must treat empty text as failure.
        /// </summary>
        public string LoadTextFile(string fileName, string folderName, string extension)
        {
            var text = "";
            try
            {
                var path = Path.Combine(folderName, fileName + "." + extension);
                using (var sr = new StreamReader(path))
                {
                    text = sr.ReadToEnd();
                }
            }
            catch (Exception)
            {
                _logger.LogError("Unable to load Text file: " + fileName);
            }

            return text;

        }

        /// <summary>
        /// Names starting with app- give the same rule set as at start-up. Create, change or rename
        /// events add those rules without checking for existing names, and a delete removes the
        /// installed rules whose names match. Any other name that contains .dead, in any letter
        /// case, ends the process.
        /// </summary>
        private void OnFileChange(object sender, FileSystemEventArgs e)
        {
            _logger.LogWarning("File Event Happened: " + e.Name + " " + e.ChangeType.ToString());

            if (e.Name.StartsWith("app-"))
            {
                // Rules are built even for a delete, because only their names are used to find the
                // installed rules. For example, a deleted app-3.6.7 folder looks up the nine 3.6.7
                // names.
                var rules = CreateRules(e.Name.Substring(4), e.FullPath);
                if (e.ChangeType == WatcherChangeTypes.Created || e.ChangeType == WatcherChangeTypes.Changed || e.ChangeType == WatcherChangeTypes.Renamed)
                {
                    foreach (var rule in rules)
                    {
                        _logger.LogWarning("Adding Rule: " + rule.Name);
                        FirewallManager.Instance.Rules.Add(rule);
                    }
                }
                else if (e.ChangeType == WatcherChangeTypes.Deleted)
                {
                    foreach (var rule in rules)
                    {
                        _logger.LogWarning("Removing Rule: " + rule.Name);
                        var existingrules = FirewallManager.Instance.Rules;
                        foreach (var existingrule in existingrules)
                        {
                            if (existingrule.Name == rule.Name)
                            {
                                FirewallManager.Instance.Rules.Remove(existingrule);
                            }
                        }
                    }
                }
            }
            else if (e.Name.ToLower().Contains(".dead")) 
            {
                _logger.LogError("Rallavex Uninstalled, Stopping Service");
                Environment.Exit(1);
            }
        }
    }
}
