using System;
using System.Collections.Generic;
using System.Xml.XPath;
using Common;
using EapXmlRepository;

namespace PolicyFramework
{
    /// <summary>
    /// Applies in-place upgrades to a policy XML document and supplies the lists of settings that
    /// were replaced, regrouped into containers or phased out between format versions.
    /// </summary>
    public class PolicyMigrator
    {
        #region Versions

        private const string Version0 = "0";
        private const string Version1 = "1";
        private const string Version209 = "2.0.9";
        private const string Version210 = "2.1.0";
        private const string Version212 = "2.1.2";
        private const string Version214 = "2.1.4";
        private const string Version215 = "2.1.5";
        private const string Version3 = "3.0";
        private const string Version31 = "3.1";

        /// <summary>
        /// MigratePreLoad compares against this by exact string, and IsSymantecUpgradeRequired
        /// parses it with System.Version, so it must stay a dotted numeric string such as "3.1".
        /// </summary>
        public const string LatestVersion = Version31;



        #endregion Versions
        #region Migrate

        /// <summary>
        /// The four kinds of policy control value that are handled for each setting.
        /// </summary>
        public static readonly PolicyControlValueType[] PcvTypes = new[]
        {
            PolicyControlValueType.Include,
            PolicyControlValueType.Remediation,
            PolicyControlValueType.Severity,
            PolicyControlValueType.UnsupportedBehavior
        };

        /// <summary>
        /// Migrate the xml policy document to the latest version.
        /// The policy must be migrated in order (e.g. 1, 2, 3, ...)
        /// as the migrations do no check for current version.
        /// </summary>
        /// <param name="policyDoc"></param>
        /// <param name="policyBuild"></param>
        /// <param name="latestVersion"></param>
        /// <param name="policyVersion"></param>
        /// <returns></returns>
        public string MigratePreLoad(EapXmlDocument policyDoc, XPathBuilder policyBuild, String latestVersion, String policyVersion)
        {
            var currentDocVersion = policyVersion;

            // This is an exact, case-sensitive string match, so only "3.1" skips migration. Every
            // other string, "3.0" included, runs all the steps below.
            if (policyVersion.Equals(LatestVersion))
                return currentDocVersion;

            // A document already at 2.0.9 skips only this first step. Any other version, including
            // unknown ones, runs it.
            if (!policyVersion.Equals(Version209))
                XmlMigrate0To209(policyDoc, policyBuild);

            // The remaining steps run for every version below the latest. Each one rewrites only
            // values it recognises and otherwise leaves the document alone, so running a step on
            // an already-migrated document leaves it as it is.
            XmlMigrate209To210(policyDoc, policyBuild);

            // Steps run in ascending version order. No 2.1.2 to 2.1.4 step exists, so nothing is
            // changed for that range.
            XmlMigrate210To212(policyDoc, policyBuild);

            XmlMigrate214To215(policyDoc, policyBuild);

            // The incoming version string is returned unchanged. The steps do not write a new
            // version into the document.
            return currentDocVersion;
        }

        /// <summary>
        /// For each singleton item that uses this logic, the value type must
        /// be changed to a string or the policy editor will display the value 
        /// as a drop down choice of basic types; otherwise it will be displayed as text
        /// and result on a policy save of creating new element declarations on the policyValue element.
        /// </summary>
        /// <param name="policyDoc">Policy definition to be updated.</param>
        /// <param name="policyBuild"></param>
        private void XmlMigrate214To215(EapXmlDocument policyDoc, XPathBuilder policyBuild)
        {
            var policyDocElem = policyDoc.DocumentElement;
            if (policyDocElem == null)
                return;

            // All XPath selections below are evaluated from the root element through this
            // navigator, using the document's namespace manager.
            var policyNav = policyDocElem.CreateNavigator();

            // These changes are slightly different than usual because PLSmtpMaxAttach has prior support for a none supported data value of "nomax".  So because the data value is incoming as a string, we killed PLSmtpMaxAttach from getting it's existing values and assumed the new default.  However, we still had to write out those none supported values as numeric data from the PCV editor in order to deal with the existing packages containing those none supported values as incoming strings.
            // First change the value type from Alphanum to string so that the editor will display the value as text instead of a listing of basic values.
            var myPath = PolicyMigrator.LabelValueXPath("PLSmtpMaxAttach", policyDoc.DefaultPrefix, policyBuild);
            var scopeValNav = policyNav.SelectSingleNode(myPath, policyDoc.NsMgr);
            // MoveToAttribute returns false and leaves the navigator in place when the attribute
            // is missing, so only an existing ValueType attribute is rewritten.
            if (scopeValNav != null && scopeValNav.MoveToAttribute("ValueType", LocksmithXml.CommonUri))
            {
                scopeValNav.SetValue("string");
            }
            // Points at the Value child of the same LabelValue element, where the stored size word
            // lives.
            myPath = myPath + "/"
                + policyBuild.QualifiedXPath(LocksmithXml.CommonPrefix, false, "Value");
            scopeValNav = policyNav.SelectSingleNode(myPath, policyDoc.NsMgr);
            // SelectSingleNode yields null when the label has no Value child, and UpdateNodeValue
            // then does nothing.
            UpdateNodeValue(scopeValNav);
        }

        // We need a value being submitted in Text instead of an Int.  For prior packages that have the "nomax" value, we need it to translate back to ints now instead.
        private void UpdateNodeValue(XPathNavigator nodeToChange)
        {
            // Maps the legacy size words to numeric megabyte strings, for example "eightymb"
            // becomes "80" and "nomax" becomes "0". Comparisons are case-sensitive, and any other
            // value, including an already numeric one, is left unchanged, so a second run changes
            // nothing.
            if (nodeToChange != null)
            {
                if (nodeToChange.Value.Equals("onemb"))
                {
                    nodeToChange.SetValue("1");
                }
                else if (nodeToChange.Value.Equals("twomb"))
                {
                    nodeToChange.SetValue("2");
                }
                else if (nodeToChange.Value.Equals("fourmb"))
                {
                    nodeToChange.SetValue("4");
                }
                else if (nodeToChange.Value.Equals("eightmb"))
                {
                    nodeToChange.SetValue("8");
                }
                else if (nodeToChange.Value.Equals("sixteenmb"))
                {
                    nodeToChange.SetValue("16");
                }
                else if (nodeToChange.Value.Equals("thirtytwomb"))
                {
                    nodeToChange.SetValue("32");
                }
                else if (nodeToChange.Value.Equals("sixtyfourmb"))
                {
                    nodeToChange.SetValue("64");
                }
                else if (nodeToChange.Value.Equals("eightymb"))
                {
                    nodeToChange.SetValue("80");
                }
                else if (nodeToChange.Value.Equals("onehundredmb"))
                {
                    nodeToChange.SetValue("100");
                }
                else if (nodeToChange.Value.Equals("nomax"))
                {
                    nodeToChange.SetValue("0");
                }
            }

        }

        /// <summary>
        /// Using this to replace the Device Announcement Config Server policy with
        /// the new "SignedListValue" value-type.
        /// </summary>
        /// <param name="policyDoc">Policy Definition to be updated.</param>
        /// <param name="policyBuild">Object used to successfully parse out XPath strings.</param>
        private static Boolean XmlMigrate0To209(EapXmlDocument policyDoc, XPathBuilder policyBuild)
        {
            // Stays true whether or not the setting exists. Only a document with no root element
            // yields false.
            Boolean bRet = true;
            var policyDocElem = policyDoc.DocumentElement;
            if (policyDocElem == null)
                return false;

            var policyNav = policyDocElem.CreateNavigator();

            // Change ValueType attribute of PLDeviceAnnouncementConfigServer to "signedlist"
            var myPath = PolicyMigrator.LabelValueXPath("PLDeviceAnnouncementConfigServer", policyDoc.DefaultPrefix, policyBuild);
            var scopeTypeNav = policyNav.SelectSingleNode(myPath, policyDoc.NsMgr);
            if (scopeTypeNav != null)
            {
                var legacyItemFound = scopeTypeNav.MoveToAttribute("ValueType", LocksmithXml.CommonUri);
                if (legacyItemFound)
                    scopeTypeNav.SetValue(ValueTypeType.SignedList.ToString().ToLower());
            }

            return bRet;
        }

        /// <summary>
        /// Builds a path that finds, at any depth, a PolicyLabel element whose Name attribute
        /// equals the given name, then steps to its LabelValue child in the common namespace.
        /// </summary>
        private static string LabelValueXPath(string name, string prefix, XPathBuilder builder)
        {
            var labelValueXPath = builder.QualifiedXPathRecursiveDescendant(true, PolicyDocumentManager.PolicyLabelElement)
                                  + builder.ElementSearchString(prefix, true, name, "Name")
                                  + builder.QualifiedXPath(LocksmithXml.CommonPrefix, true,
                                                           "LabelValue");
            return labelValueXPath;
        }

        private static void UpdateValueContents(string name, string newValue, EapXmlDocument polDoc, XPathNavigator nav, XPathBuilder policyBuild)
        {
            var legacyPath = LabelValueXPath(name, polDoc.DefaultPrefix, policyBuild);
            // Only the first matching label is updated. A missing label is skipped without error.
            var legacyItemNav = nav.SelectSingleNode(legacyPath, polDoc.NsMgr);
            // The value is written only when the ValueContents attribute already exists. No
            // attribute is created.
            if (legacyItemNav != null && legacyItemNav.MoveToAttribute("ValueContents", LocksmithXml.CommonUri))
            {
                legacyItemNav.SetValue(newValue);
            }
        }

        /// <summary>
        /// We want to add and update the policies that were created in version 210.
        /// The folder policies are being created as a list instead of incorrectly;
        /// therefore they need to be added as a list.
        /// </summary>
        /// <param name="policyDoc"></param>
        /// <param name="policyBuild"></param>
        private static void XmlMigrate209To210(EapXmlDocument policyDoc, XPathBuilder policyBuild)
        {
            var policyDocElem = policyDoc.DocumentElement;
            if (policyDocElem == null)
                return;

            var policyNav = policyDocElem.CreateNavigator();

            // Updating PLRestrictColorAccess enable_color/disable_color values to enable/disable.
            var myPath = LabelValueXPath("PLRestrictColorAccess", policyDoc.DefaultPrefix, policyBuild)
                + "/" + policyBuild.QualifiedXPath(LocksmithXml.CommonPrefix, false, "Value");
            var scopeValNav = policyNav.SelectSingleNode(myPath, policyDoc.NsMgr);
            if (scopeValNav != null)
            {
                // Exact matches only. Any other value, including an already-migrated "enable" or
                // "disable", is left as it is.
                if (scopeValNav.Value.Equals("disable_color"))
                {
                    scopeValNav.SetValue("disable");
                }
                else if (scopeValNav.Value.Equals("enable_color"))
                {
                    scopeValNav.SetValue("enable");
                }
            }

            //Updating ValueContainer values to list in policies created in Version 210
            //Update PLKerberosDomain ValueContainer values to list
            UpdateValueContents("PLKerberosDomain", "list", policyDoc, policyNav, policyBuild);
            //Update PLLdapSearchRoot ValueContainer values to list
            UpdateValueContents("PLLdapSearchRoot", "list", policyDoc, policyNav, policyBuild);
            //Update PLLdapBindRoot ValueContainer values to list
            UpdateValueContents("PLLdapBindRoot", "list", policyDoc, policyNav, policyBuild);
            //Update PLLdapServerName ValueContainer values to list
            UpdateValueContents("PLLdapServerName", "list", policyDoc, policyNav, policyBuild);
            //Update PLWalkUpSignin ValueContainer values to list
            UpdateValueContents("PLWalkUpSignin", "list", policyDoc, policyNav, policyBuild);
            //Update PLCopySignin ValueContainer values to list
            UpdateValueContents("PLCopySignin", "list", policyDoc, policyNav, policyBuild);
            //Update PLEmailSignin ValueContainer values to list
            UpdateValueContents("PLEmailSignin", "list", policyDoc, policyNav, policyBuild);
            //Update PLFaxSignin ValueContainer values to list
            UpdateValueContents("PLFaxSignin", "list", policyDoc, policyNav, policyBuild);
            //Update PLFolderSignin ValueContainer values to list
            UpdateValueContents("PLFolderSignin", "list", policyDoc, policyNav, policyBuild);
            //Update PLJobStorageSignin ValueContainer values to list
            UpdateValueContents("PLJobStorageSignin", "list", policyDoc, policyNav, policyBuild);
            //Update PLJobCreateSignin ValueContainer values to list
            UpdateValueContents("PLJobCreateSignin", "list", policyDoc, policyNav, policyBuild);
            //Update PLDssSecondEmailSignin ValueContainer values to list
            UpdateValueContents("PLDssSecondEmailSignin", "list", policyDoc, policyNav, policyBuild);
            //Update PLDssWorkflowSignin ValueContainer values to list
            UpdateValueContents("PLDssWorkflowSignin", "list", policyDoc, policyNav, policyBuild);
            //Update PLNewFunctionSignin ValueContainer values to list
            UpdateValueContents("PLNewFunctionSignin", "list", policyDoc, policyNav, policyBuild);
        }

        private static void XmlMigrate210To212(EapXmlDocument policyDoc, XPathBuilder policyBuild)
        {
            var policyDocElem = policyDoc.DocumentElement;
            if (policyDocElem == null)
                return;

            var policyNav = policyDocElem.CreateNavigator();

            //Update PLCaCertificate ValueContainer values to list
            UpdateValueContents("PLCaCertificate", "list", policyDoc, policyNav, policyBuild);
        }

        #endregion Migrate
        #region Get Migrations

        /// <summary>
        /// Some policies must be phased out and replaced with new
        /// policies.  This often occurs when the policy must be
        /// added to another policy container.
        /// </summary>
        /// <param name="version">the version to perform the migration from, the target version is the current build</param>
        /// <returns>old policies that must be excluded</returns>
        public static List<ItemId> GetPcvMigrations(String version)
        {
            // A null or empty version yields an empty list, so no settings are excluded.
            var pcvsUpdated = new List<ItemId>();
            if (string.IsNullOrEmpty(version))
                return pcvsUpdated;

            // Only the literal versions "0" and "1" add these two exclusions. Dotted versions such
            // as "2.1.0" do not.
            if (version.Equals(Version0) || version.Equals(Version1))
            {
                pcvsUpdated.Add(new ItemId("ILWebEncryption", "PLEwsEncryptionStrength", ResourceType.PolicyEnum));
                pcvsUpdated.Add(new ItemId("PLSnmpV3", ResourceType.PolicyLabel));
            }

            //Folder List Needs to be converted to the new format.
            pcvsUpdated.Add(new ItemId("ILJobRetrievalStorage", "PLJobStorageSignin", ResourceType.PolicyEnum));
            pcvsUpdated.Add(new ItemId("ILJobRetrievalPrintCopy", "PLCopySignin", ResourceType.PolicyEnum));
            pcvsUpdated.Add(new ItemId("ILJobRetrievalDigitalServices", "PLEmailSignin", ResourceType.PolicyEnum));
            pcvsUpdated.Add(new ItemId("ILJobRetrievalAdministration", "PLWalkUpSignin", ResourceType.PolicyEnum));
            pcvsUpdated.Add(new ItemId("PLHostUsbEnabled", ResourceType.PolicyLabel));

            //PLCaCertificate singleton needs to be converted to a list policy.
            pcvsUpdated.Add(new ItemId("ILCaCertificate", "PLCaCertificate", ResourceType.PolicyEnum));

            return pcvsUpdated;
        }

        /// <summary>
        /// Some policies must be phased out and replaced with new
        /// policies.  This often occurs when the policy must be
        /// added to another policy container.
        /// </summary>
        /// <param name="version">the version to perform the migration from, the target version is the current build</param>
        /// <returns>Memebers represent paired items in which the key ValueType
        /// is replaced by the Value ValueType</returns>
        public static List<KeyValuePair<ItemId, ItemId>> GetValidToValidMigrations(String version)
        {
            // The version argument is not consulted, so every caller gets the same pairs.
            var validUpdates = new List<KeyValuePair<ItemId, ItemId>>
            {
                new KeyValuePair<ItemId, ItemId>(new ItemId("PLRetrieveFromUsbEnabled", ResourceType.PolicyLabel),
                    new ItemId("PLHostUsbEnabled", ResourceType.PolicyLabel)),

                new KeyValuePair<ItemId, ItemId>(new ItemId("PLSaveToUsbEnabled", ResourceType.PolicyLabel),
                    new ItemId("PLHostUsbEnabled", ResourceType.PolicyLabel)),

                // 3.1 migrations of the SnmpV3 policies to container policy
                new KeyValuePair<ItemId, ItemId>(new ItemId("PLSnmpV3UserName", ResourceType.PolicyLabel),
                    new ItemId("PLSnmpV3", ResourceType.PolicyLabel)),

                new KeyValuePair<ItemId, ItemId>(new ItemId("PLSnmpV3AuthPassphrase", ResourceType.PolicyLabel),
                    new ItemId("PLSnmpV3", ResourceType.PolicyLabel)),

                new KeyValuePair<ItemId, ItemId>(new ItemId("PLSnmpV3PrivacyPassphrase", ResourceType.PolicyLabel),
                    new ItemId("PLSnmpV3", ResourceType.PolicyLabel)),

                new KeyValuePair<ItemId, ItemId>(new ItemId("PLSnmpV3EncryptionAlgorithms", ResourceType.PolicyLabel),
                    new ItemId("PLSnmpV3", ResourceType.PolicyLabel))
            };

            return validUpdates;
        }

        /// <summary>
        /// Some policies must be formerly included in a container, but must be
        /// added into the container.  They are associated by name and migrated from
        /// the package archive cache to the server unified cache.
        /// </summary>
        /// <returns></returns>
        public static List<KeyValuePair<ItemId, ItemId>> GetContainerMigrations(String version)
        {
            // The version argument is not consulted. Pairs map an old standalone setting, the key,
            // to the container it now belongs to, the value.
            var containerMigrates = new List<KeyValuePair<ItemId, ItemId>>
            {
                new KeyValuePair<ItemId, ItemId>(
                    new ItemId("PLLdapAuthenticationEnable", ResourceType.PolicyLabel),
                    new ItemId("LdapAuthentication", ResourceType.PolicyLabel)),

                new KeyValuePair<ItemId, ItemId>(
                    new ItemId("PLWindows", ResourceType.PolicyLabel),
                    new ItemId("PLKerberosDomain", ResourceType.PolicyLabel)),

                new KeyValuePair<ItemId, ItemId>(
                    new ItemId("PLAdminMinPasswordLength", ResourceType.PolicyLabel),
                    new ItemId("ILUnifiedPassword", ResourceType.PolicyItemContainerEntry)),
                new KeyValuePair<ItemId, ItemId>(
                    new ItemId("PLAdminAccountLockout", ResourceType.PolicyLabel),
                    new ItemId("ILUnifiedPassword", ResourceType.PolicyItemContainerEntry)),
                new KeyValuePair<ItemId, ItemId>(
                    new ItemId("PLAdminMaximumAttempts", ResourceType.PolicyLabel),
                    new ItemId("ILUnifiedPassword", ResourceType.PolicyItemContainerEntry)),
                new KeyValuePair<ItemId, ItemId>(
                    new ItemId("PLAdminResetAttempts", ResourceType.PolicyLabel),
                    new ItemId("ILUnifiedPassword", ResourceType.PolicyItemContainerEntry)),
                new KeyValuePair<ItemId, ItemId>(
                    new ItemId("PLAdminLockoutDuration", ResourceType.PolicyLabel),
                    new ItemId("ILUnifiedPassword", ResourceType.PolicyItemContainerEntry)),
                new KeyValuePair<ItemId, ItemId>(
                    new ItemId("PLAdminPasswordComplexity", ResourceType.PolicyLabel),
                    new ItemId("ILRemoteConfigurationPassword", ResourceType.PolicyItemContainerEntry)),

                new KeyValuePair<ItemId, ItemId>(
                    new ItemId("PLRemoteConfigurationMinPasswordLength", ResourceType.PolicyLabel),
                    new ItemId("ILRemoteConfigurationPassword", ResourceType.PolicyItemContainerEntry)),
                new KeyValuePair<ItemId, ItemId>(
                    new ItemId("PLRemoteConfigurationAccountLockout", ResourceType.PolicyLabel),
                    new ItemId("ILRemoteConfigurationPassword", ResourceType.PolicyItemContainerEntry)),
                new KeyValuePair<ItemId, ItemId>(
                    new ItemId("PLRemoteConfigurationResetAttempts", ResourceType.PolicyLabel),
                    new ItemId("ILRemoteConfigurationPassword", ResourceType.PolicyItemContainerEntry)),
                new KeyValuePair<ItemId, ItemId>(
                    new ItemId("PLRemoteConfigurationLockoutDuration", ResourceType.PolicyLabel),
                    new ItemId("ILRemoteConfigurationPassword", ResourceType.PolicyItemContainerEntry)),
                new KeyValuePair<ItemId, ItemId>(
                    new ItemId("PLRemoteConfigurationMaximumAttempts", ResourceType.PolicyLabel),
                    new ItemId("ILRemoteConfigurationPassword", ResourceType.PolicyItemContainerEntry)),
                new KeyValuePair<ItemId, ItemId>(
                    new ItemId("PLRemoteConfigurationPasswordComplexity", ResourceType.PolicyLabel),
                    new ItemId("ILRemoteConfigurationPassword", ResourceType.PolicyItemContainerEntry)),
                new KeyValuePair<ItemId, ItemId>(
                    new ItemId("PLSnmpV3MinPasswordLength", ResourceType.PolicyLabel),
                    new ItemId("PLSnmpV3", ResourceType.PolicyLabel)),

                new KeyValuePair<ItemId, ItemId>(
                    new ItemId("PLSnmpV3AccountLockout", ResourceType.PolicyLabel),
                    new ItemId("PLSnmpV3", ResourceType.PolicyLabel)),
                new KeyValuePair<ItemId, ItemId>(
                    new ItemId("PLSnmpV3ResetAttempts", ResourceType.PolicyLabel),
                    new ItemId("PLSnmpV3", ResourceType.PolicyLabel)),
                new KeyValuePair<ItemId, ItemId>(
                    new ItemId("PLSnmpV3LockoutDuration", ResourceType.PolicyLabel),
                    new ItemId("PLSnmpV3", ResourceType.PolicyLabel)),
                new KeyValuePair<ItemId, ItemId>(
                    new ItemId("PLSnmpV3MaximumAttempts", ResourceType.PolicyLabel),
                    new ItemId("PLSnmpV3", ResourceType.PolicyLabel)),
                new KeyValuePair<ItemId, ItemId>(
                    new ItemId("PLSnmpV3PasswordComplexity", ResourceType.PolicyLabel),
                    new ItemId("PLSnmpV3", ResourceType.PolicyLabel))
            };

            return containerMigrates;
        }

        /// <summary>
        /// Often times a new container item will include an existing
        /// non-container item.  As this is a migration it must explicitly
        /// include the old item, otherwise it will be ignored; up to the class
        /// to track containment and include previously included items when the
        /// new container item is included.
        /// </summary>
        /// <returns>KeyValuePair items where the Key item is the container,
        /// and the Value item will be included when the key item is included</returns>
        public static List<KeyValuePair<ItemId, ItemId>> GetContainerIncludes(String version)
        {
            // One fixed pair for every version: including ILInfoTab also includes PLEws.
            var containerInclude = new List<KeyValuePair<ItemId, ItemId>>
            {new KeyValuePair<ItemId, ItemId>(
                                                       new ItemId("ILInfoTab", ResourceType.PolicyItemContainerEntry),
                                                       new ItemId("PLEws", ResourceType.PolicyLabel))
            };

            return containerInclude;
        }

        /// <summary>
        /// Some new items (namely containers) will include old items.  These
        /// old items must be phased out of product.  In order to do this
        /// post containment, the policy pack must explicitly include the well-known phase out item.
        /// When the Pcv tries to unincluded the phased out item, it will be reincluded in the containment
        /// loop.  This list represents all of the old items that must be included in this particular
        /// Policy Pack release, and that it should be reincluded if it is ever unincluded.
        /// </summary>
        /// <returns></returns>
        public static List<ItemId> GetUnincludes(String version)
        {
            // Fixed list for every version. ILInfoTab appears here as well as being the container
            // key in GetContainerIncludes.
            var unincludes = new List<ItemId>
            {new ItemId("PLAirPrint", ResourceType.PolicyLabel),
                                        new ItemId("PLIpps", ResourceType.PolicyLabel),
                                        new ItemId("PLTftpConfigFile", ResourceType.PolicyLabel),
                                        new ItemId("ILInfoTab", ResourceType.PolicyItemContainerEntry)
            };

            return unincludes;
        }

        public static bool IsSymantecUpgradeRequired(Policy policy)
        {
            LocksmithLog.ServiceLogger.Debug(string.Format("Policy Version {0}", policy.Version));
            LocksmithLog.ServiceLogger.Debug(string.Format("Current Version {0}", LatestVersion));
            // System.Version needs at least major and minor components, so a single-number version
            // such as "0" or "1" is read as that number with a zero minor.
            var policyVersion = new Version(policy.Version.Contains(".") ? policy.Version : policy.Version + ".0");
            var currentVersion = new Version(LatestVersion);
            // Only a strictly older policy is checked. An equal or newer version returns false
            // without reading the label.
            if (policyVersion.CompareTo(currentVersion) < 0)
            {
                LocksmithLog.ServiceLogger.Debug(string.Format("Policy Version {0} is older than the Version {1}", policy.Version, LatestVersion));
                var lbCreatorPlcy = policy.GetPolicyLabelInstance(new ItemId("PLCertificateCreator", ResourceType.PolicyLabel));
                // Requires the label to be active and its value to equal "symantec" exactly, with
                // a case-sensitive comparison.
                if (lbCreatorPlcy.IsActive && string.Equals(lbCreatorPlcy.Value.ValueAsString(), "symantec"))
                {
                    LocksmithLog.ServiceLogger.Debug(string.Format("PLCertificateCreator is Active and Creator Name is {0}", "symantec"));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// This call applies a value to an element directly.
        /// This utility should ONLY be used when directly correcting an existing policy wrong String value.
        /// </summary>
        /// <param name="policyDoc">Policy Xml Document</param>
        /// <param name="policyBuild">Xpath Builder</param>
        /// <param name="policyName">Name of the Policy - ex. PLCertificateCreator</param>
        /// <param name="value">what should be changed correct String.</param>
        public void ApplyElementValue(EapXmlDocument policyDoc, XPathBuilder policyBuild, String policyName, String value)
        {

            var policyDocElem = policyDoc.DocumentElement;
            if (policyDocElem == null)
                return;

            var policyNav = policyDocElem.CreateNavigator();

            var myPath = LabelValueXPath(policyName, policyDoc.DefaultPrefix, policyBuild);
            var scopeValNav = policyNav.SelectSingleNode(myPath, policyDoc.NsMgr);
            // The selection made above is replaced, so only the Value child of the label receives
            // the new text.
            myPath = myPath + "/"
                + policyBuild.QualifiedXPath(LocksmithXml.CommonPrefix, false, "Value");
            scopeValNav = policyNav.SelectSingleNode(myPath, policyDoc.NsMgr);
            scopeValNav.SetValue(value);
        }
        #endregion Get Migrations
    }
}
