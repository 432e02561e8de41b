/*
 * Process entry point. It starts logging and, on Windows only, adds firewall rules for each
 * configured port. It then creates the data and file folders, migrates the database and compacts
 * it with VACUUM, and runs a Kestrel web host until shutdown. Any exception during startup or
 * hosting is logged and not rethrown, so the process exits normally after logging it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Peltara.Client.SharedDataService.Entities;
using Peltara.Framework;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using WindowsFirewallHelper;

namespace Peltara.Client.SharedDataService
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Log.Init(Config.LogDir,
                     Config.LogLevel,
                     true,
                     30,
                     50);

            Log.Start("Application Started");

            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    InitWindowsFirewall();
                }
                // Create does nothing for folders that already exist and builds missing parents,
                // so repeated starts are harmless.
                Config.DataDir.Create();
                Config.FileStorageDir.Create();

                using (var db = new Db())
                {
                    // Pending migrations are applied before the host is built, so the schema is
                    // current before any request is served.
                    db.Database.Migrate();
                    db.Database.ExecuteSqlRaw("VACUUM");
                }

                // Run blocks until the host shuts down, and only then is the stop message logged.
                CreateWebHostBuilder(args).Build().Run();

                Log.Stop("Application Stopped");
            }
            catch (Exception ex)
            {
                Log.Exc(ex);
            }
        }

        private static IWebHostBuilder CreateWebHostBuilder(string[] args)
        {
            return new WebHostBuilder()
            .UseKestrel(o =>
            {
                // Kestrel rejects request bodies larger than this limit, which defaults to
                // 52428800 bytes (50 MB).
                o.Limits.MaxRequestBodySize = Config.MaxRequestBodySize;
            })
            .UseStartup<Startup>()
            .UseUrls(Config.ServiceUrls);
        }

        private static void InitWindowsFirewall()
        {
            try
            {
                IFirewall fw = FirewallManager.Instance;

                if (fw.IsSupported)
                {
                    // Existing rules are read once into a list, and the lookups below run against
                    // that list.
                    var existingRules = FirewallManager.Instance.Rules.ToList();

                    var protocols = new List<FirewallProtocol>() { FirewallProtocol.TCP, FirewallProtocol.UDP };

                    foreach (var httpUrl in Config.ServiceUrls)
                    {
                        int port = new Uri(httpUrl.Replace("*", "localhost")).Port;

                        protocols.ForEach(p =>
                        {
                            string protocol = p == FirewallProtocol.TCP ? "TCP" : "UDP";

                            // For example, "HostingPlugin Port <5003> - Protocol TCP"; on later
                            // starts this exact name is how an existing rule is recognised.
                            string name = string.Format("HostingPlugin Port <{0}> - Protocol {1}", port, protocol);

                            // SingleOrDefault throws when several rules share the name, and the
                            // outer catch then logs the error and skips all remaining rules.
                            IRule rule = existingRules.SingleOrDefault(r => r.Name == name);

                            if (rule == null)
                            {
                                Log.Inf("Attempting to add firewall rule <{0}>..", name);

                                // The rule is created for the current profile's type and allows
                                // traffic on this port for this protocol.
                                rule = FirewallManager.Instance.CreatePortRule(
                                          FirewallManager.Instance.GetProfile().Type,
                                          name,
                                          FirewallAction.Allow,
                                          Convert.ToUInt16(port),
                                          p);

                                FirewallManager.Instance.Rules.Add(rule);

                                Log.Inf("Firewall rule <{0}> successfully added..", rule.Name);

                            }
                            else
                            {
                                Log.Dbg("The firewall rule <{0}> is already existing.", name);
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Firewall failures are logged and do not stop startup.
                Log.Exc("Firewall rules can not be added. Exception <{0}>", ex);
            }
        }
    }
}
