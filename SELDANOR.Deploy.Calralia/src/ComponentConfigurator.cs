/*
 * Fills placeholders in a component's configuration file with settings loaded from the deployment
 * database and, for selected components, edits the resulting XML. ApplyConfigurations sets the
 * connection data and environment id. ProcessContent then replaces each {{config:...}} or
 * {{deploy:...}} token, and for the SaaS and PM components it merges imported URL rewrite rules
 * and adds SameSite and SSL cookie settings. Settings are cached in the single instance until
 * ResetInstance clears them or a call passes its own connection string.
 */
namespace SELDANOR.Deploy.Calralia
{
    using System.Collections.Generic;
    using System.IO;
    using System.Text.RegularExpressions;
    using System.Xml;

    using SELDANOR.Common;
    using SELDANOR.Common.Extensions;
    using SELDANOR.Data;
    using SELDANOR.Deploy.Calralia.DL;
    using SELDANOR.Platform.Entities.Deployment;
    using SELDANOR.Platform.Entities.Deployment.Requests;
    using System.Linq;
    using Component = SELDANOR.Platform.Entities.Deployment.Component;

    public class ComponentConfigurator : IConfigurator
    {
        /// <summary>
        /// Singleton instance for configuration
        /// </summary>
        private static ComponentConfigurator instance;

        /// <summary>
        /// The settings stored as key-value pairs, where the key is of the form ScopeName:SettingName, e.g. DEPLOY:EnvironmentId
        /// </summary>
        private Dictionary<string, string> settings;

        /// <summary>
        /// Used only when settings are loaded without an explicit connection string, and set by
        /// ApplyConfigurations and ResetInstance.
        /// </summary>
        private ConnectionData connectionData;

        /// <summary>
        /// Reading this property loads and caches the settings on first use, using whatever
        /// connection data is stored at that moment.
        /// </summary>
        public Dictionary<string, string> Settings
        {
            get
            {
                return this.GetSettings();
            }
        }

        public static ComponentConfigurator Instance
        {
            get
            {
                return instance ?? (instance = new ComponentConfigurator());
            }
        }

        private ComponentConfigurator()
        {
        }

        /// <summary>
        /// Without a connection string the cached dictionary is returned when present. With one,
        /// settings are always reloaded from that database and replace the cache, so later calls
        /// without a connection string see them too. A null result from the repository becomes an
        /// empty dictionary.
        /// </summary>
        public Dictionary<string, string> GetSettings(string connectionString = null)
        {
            if (this.settings != null && string.IsNullOrWhiteSpace(connectionString))
            {
                return this.settings;
            }

            if (string.IsNullOrWhiteSpace(connectionString))
            {
                connectionString = DatabasesManager.GetAdminConnectionString(this.connectionData);
            }

            this.settings = new SettingsRepository(connectionString).GetSettings();
            if (this.settings == null)
            {
                this.settings = new Dictionary<string, string>();
            }

            return this.settings;
        }

        public void ApplyConfigurations(string filePath, InstallRequest installRequest, Component component = null)
        {
            // A blank path or a missing request skips the file silently, whereas a named file that
            // does not exist raises HandledException.
            if (string.IsNullOrWhiteSpace(filePath) || installRequest == null)
            {
                return;
            }

            if (!File.Exists(filePath))
            {
                throw new HandledException(string.Format("Expected configuration file {0} does not exist.", filePath));
            }

            // Set before Settings is first read so that a first load targets this request's
            // database; settings already cached are kept until ResetInstance.
            this.connectionData = installRequest.ConnectionData;

            // The environment id is written into the cached dictionary, so
            // {{deploy:EnvironmentId}} resolves to it here and in later files.
            if (this.Settings.ContainsKey("DEPLOY:EnvironmentId"))
            {
                this.Settings["DEPLOY:EnvironmentId"] = installRequest.EnvironmentId.ToString();
            }
            else
            {
                this.Settings.Add("DEPLOY:EnvironmentId", installRequest.EnvironmentId.ToString());
            }

            string content = File.ReadAllText(filePath);
            content = this.ProcessContent(content, component);

            File.WriteAllText(filePath, content);
        }

        private string ProcessContent(string content, Component component = null)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return content;
            }

            if (this.Settings == null)
            {
                throw new HandledException("Unable to get settings.");
            }

            // Matches are taken from the content as it stood before any replacement, so
            // reassigning content inside the loop does not change which tokens are visited; e.g.
            // {{config:Db}} and {{deploy:EnvironmentId}} are both found.
            foreach (Match match in Regex.Matches(content, @"\{{(.*?)\}}"))
            {
                if (!match.Success)
                {
                    continue;
                }

                string setting = string.Empty;

                // The token without braces is split on colons, and the first part selects the
                // source. Any other prefix leaves setting empty, so the token is replaced by
                // nothing.
                string[] settingsParts = match.Value.Replace("{{", string.Empty).Replace("}}", string.Empty).Split(':');
                if (settingsParts[0].Equals("config", System.StringComparison.InvariantCultureIgnoreCase)
                    || settingsParts[0].Equals("deploy", System.StringComparison.InvariantCultureIgnoreCase))
                {
                    // With more than two parts the remaining parts are rejoined with colons, e.g.
                    // {{config:A:B}} gives A:B: and then A:B once the trailing colon is cut; with
                    // two parts the second one is the key.
                    string key = settingsParts.Length > 2 ? string.Join(string.Empty, settingsParts.Where((el, index) => index > 0).Select(el => el + ":")) : settingsParts[1];
                    if (key.EndsWith(":"))
                    {
                        key = key.Substring(0, key.Length - 1);
                    }

                    if (settingsParts[0].Equals("deploy", System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        // A deploy token such as {{deploy:EnvironmentId}} looks up
                        // DEPLOY:EnvironmentId, the scoped form of the key.
                        key = "DEPLOY:" + key;
                    }

                    setting = this.Settings.ContainsKey(key)
                        ? this.Settings[key]
                        : string.Empty;
                    setting = setting.SolveExpression(this.Settings);

                    // The component's own override is looked up by the first two parts as written,
                    // e.g. config:A for {{config:A:B}}, and when present it replaces the database
                    // value without going through SolveExpression.
                    string originalKey = settingsParts[0] + ":" + settingsParts[1];
                    if (component != null && component.Settings != null && component.Settings.ContainsKey(originalKey))
                    {
                        setting = component.Settings[originalKey];
                    }
                }

                // The value is XML-escaped and every occurrence of the same token is replaced at
                // once, so later matches of that token find nothing left to replace.
                content = content.Replace(match.Value, setting.EscapeXML());
            }

            // For SaaS component we need to add the imported URL rewrite rules
            if (component != null && component.Id == Constants.SaasComponentId && this.settings.ContainsKey("URLRewriteSection")
                && !string.IsNullOrWhiteSpace(this.settings["URLRewriteSection"]))
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(content);

                // A system.webServer under a location element is preferred, and the first one
                // anywhere in the document is the fallback.
                XmlNode locationSystemWebXmlNode = doc.SelectSingleNode(@"//location/system.webServer");
                if (locationSystemWebXmlNode == null)
                {
                    locationSystemWebXmlNode = doc.SelectSingleNode(@"//system.webServer");
                }

                if (locationSystemWebXmlNode == null)
                {
                    throw new HandledException("Invalid config file: missing <system.webServer>!");
                }

                XmlNode rewriteNode = locationSystemWebXmlNode.SelectSingleNode("rewrite/rules");
                if (rewriteNode == null)
                {
                    // A rewrite element without rules (e.g. only outbound rules) gets the rules
                    // element; a second rewrite element would be rejected by the web server.
                    XmlNode existingRewriteNode = locationSystemWebXmlNode.SelectSingleNode("rewrite");
                    rewriteNode = doc.CreateDocumentFragment();
                    rewriteNode.InnerXml = existingRewriteNode == null ? "<rewrite><rules></rules></rewrite>" : "<rules></rules>";
                    (existingRewriteNode ?? locationSystemWebXmlNode).AppendChild(rewriteNode);
                }

                // After appending, the fragment held in rewriteNode is empty, so the rules element
                // is looked up again in the tree.
                XmlNode rulesNode = locationSystemWebXmlNode.SelectSingleNode("rewrite/rules");
                string importedRulesXml = this.settings["URLRewriteSection"];
                // The fragment is created from doc, so its rule nodes can be appended to the
                // config without importing them.
                XmlDocumentFragment importedRulesDoc = doc.CreateDocumentFragment();
                importedRulesDoc.InnerXml = importedRulesXml;

                // The imported setting must have the rewrite/rules/rule structure. Other shapes
                // add nothing. The rules are listed up front, because appending one moves it out
                // of the fragment that a lazily evaluated node list walks.
                List<XmlNode> importedRulesNodeList = importedRulesDoc.SelectNodes(@"rewrite/rules/rule").Cast<XmlNode>().ToList();
                if (rulesNode.ChildNodes != null && rulesNode.ChildNodes.Count > 0)
                {
                    foreach (XmlNode importedNode in importedRulesNodeList)
                    {
                        string name = XmlHelper.GetAttributeValue(importedNode, "name");
                        bool exists = false;
                        // ChildNodes is live, so rules appended earlier in this loop count as
                        // existing and a name repeated within the import is added once; names
                        // compare case-sensitively.
                        foreach (XmlNode existingNode in rulesNode.ChildNodes)
                        {
                            if (XmlHelper.GetAttributeValue(existingNode, "name") == name)
                            {
                                exists = true;
                                break;
                            }
                        }

                        if (!exists)
                        {
                            rulesNode.AppendChild(importedNode);
                        }
                    }
                }
                else
                {
                    // With no existing rules every imported rule is appended, duplicate names
                    // included.
                    foreach (XmlNode importedNode in importedRulesNodeList)
                    {
                        rulesNode.AppendChild(importedNode);
                    }
                }

                content = XmlHelper.PrettyPrintXML(doc.OuterXml, false, false);
            }

            // For SaaS and PM Suite we need to add the SameSite and SSL related configurations.
            if (component != null && (component.Id == Constants.SaasComponentId || component.Id == Constants.PMComponentId) && this.settings.ContainsKey("SELDANOR.SAAS.Cookies.RequireSSL"))
            {
                // Both the SaaS and PM components reach this block. For SaaS it reparses the text
                // produced by the rewrite step, and a false value leaves content unchanged.
                if (DataConverter.ToBoolean(this.settings["SELDANOR.SAAS.Cookies.RequireSSL"]))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(content);

                    XmlNode locationSystemWebXmlNode = doc.SelectSingleNode(@"//location/system.web");
                    if (locationSystemWebXmlNode == null)
                    {
                        locationSystemWebXmlNode = doc.SelectSingleNode(@"//system.web");
                    }

                    if (locationSystemWebXmlNode == null)
                    {
                        throw new HandledException("Invalid config file: missing <system.web>!");
                    }

                    XmlNode sessionStateXmlNode = locationSystemWebXmlNode.SelectSingleNode("sessionState");
                    if (sessionStateXmlNode == null)
                    {
                        sessionStateXmlNode = doc.CreateDocumentFragment();
                        sessionStateXmlNode.InnerXml = "<sessionState cookieSameSite=\"None\"/>";
                        // Inserted as the first child, and httpCookies is inserted before it next,
                        // so new elements end up as httpCookies, sessionState, then the previous
                        // children; elements already present are left as they are.
                        locationSystemWebXmlNode.InsertBefore(sessionStateXmlNode, locationSystemWebXmlNode.FirstChild);
                    }

                    XmlNode cookiesXmlNode = locationSystemWebXmlNode.SelectSingleNode("httpCookies");
                    if (cookiesXmlNode == null)
                    {
                        cookiesXmlNode = doc.CreateDocumentFragment();
                        cookiesXmlNode.InnerXml = "<httpCookies sameSite=\"None\" requireSSL=\"true\" />";
                        locationSystemWebXmlNode.InsertBefore(cookiesXmlNode, locationSystemWebXmlNode.FirstChild);
                    }

                    XmlNode formsAuthXmlNode = locationSystemWebXmlNode.SelectSingleNode("authentication/forms");
                    if (formsAuthXmlNode != null)
                    {
                        XmlAttribute cookieSameSite = doc.CreateAttribute("cookieSameSite");
                        cookieSameSite.Value = "None";
                        // SetNamedItem adds the attribute or overwrites an existing cookieSameSite
                        // on the forms element.
                        formsAuthXmlNode.Attributes.SetNamedItem(cookieSameSite);
                    }

                    content = XmlHelper.PrettyPrintXML(doc.OuterXml, false, false);
                }
            }

            return content;
        }

        /// <summary>
        /// A missing name raises KeyNotFoundException from the dictionary indexer. When a
        /// connection string is given, settings are first reloaded from that database and replace
        /// the cache.
        /// </summary>
        public string GetSetting(string name, string connectionString = null)
        {
            if (this.Settings == null)
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(connectionString))
            {
                return this.GetSettings(connectionString)[name];
            }

            return this.Settings[name];
        }

        /// <summary>
        /// Clears the cache so the next read reloads with the given connection data, which may be
        /// null.
        /// </summary>
        public void ResetInstance(ConnectionData connectionData = null)
        {
            this.settings = null;
            ComponentConfigurator.Instance.connectionData = connectionData;
        }
    }
}
