using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExternalService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.CoordinationModelDB
{
    /// <summary>
    /// Link identity and version as read from a BIM 360 external data instance; the default value
    /// fails IsValid.
    /// </summary>
    public struct ProjectVersionsInfo
    {
        public string ProjectId;
        public string LineageId;
        public int CurrVer;

        /// <summary>
        /// Checks the validity of the versions information.
        /// </summary>
        /// <returns>Returns true if the versions information is valid.</returns>
        public bool IsValid()
        {
            // Valid needs a non-blank project ID, a non-blank lineage ID and a version of at least
            // 1. A version of 0, which is what a missing or unparsable value gives, is invalid.
            bool isValid = !string.IsNullOrWhiteSpace(ProjectId);
            isValid &= !string.IsNullOrWhiteSpace(LineageId);
            isValid &= (this.CurrVer >= 1);
            return isValid;
        }
    }

    public static class ExternalDataTypeUtils
    {
        /// <summary>
        /// Gets the versions information for the given external data instance.
        /// </summary>
        /// <param name="currData">External data instance from which the versions information needs to be obtained.</param>
        /// <returns>Returns the versions information of the provided external data instance.</returns>
        public static ProjectVersionsInfo GetProjectVersionsInformation(ExternalDataType currData)
        {
            // These defaults fail IsValid, so a null instance gives invalid information rather
            // than an exception.
            ProjectVersionsInfo versionsInfo = new ProjectVersionsInfo()
            {
                ProjectId = string.Empty,
                LineageId = string.Empty,
                CurrVer = 0,
            };

            if (null == currData) { return versionsInfo; }

            IDictionary<string, string> properties = currData.GetPropertiesInformation();
            // TryGetValue sets value to null when the key is missing, so ProjectId can end up null
            // rather than empty; IsValid rejects both.
            properties.TryGetValue(BIM360ExternalDataTypeServer.LinkProperties.ProjectId.ToString(), out string value);
            versionsInfo.ProjectId = value;
            properties.TryGetValue(BIM360ExternalDataTypeServer.LinkProperties.ItemId.ToString(), out value);
            versionsInfo.LineageId = value;
            properties.TryGetValue(BIM360ExternalDataTypeServer.LinkProperties.Version.ToString(), out value);
            // A missing or non-numeric version leaves CurrVer at 0, since TryParse writes 0 on
            // failure; "v3" gives 0, "3" gives 3.
            int.TryParse(value, out versionsInfo.CurrVer);

            return versionsInfo;
        }

        public static ExternalDataType GetExternalDataType(Document doc, ElementId id)
        {
            ExternalDataType externalDataType = null;

            // A null document or an invalid id returns null without asking the manager.
            if ((null != doc) && (ElementId.InvalidElementId != id))
            {
                var externalDataInstances = ExternalDataTypeManager.GetExternalDataTypeInstances(doc, BIM360ExternalDataTypeServer.Id);
                // An id with no instance leaves externalDataType null.
                externalDataInstances.TryGetValue(id, out externalDataType);
            }

            return externalDataType;
        }

        /// <summary>
        /// Gets context specific external data type item ID
        /// </summary>
        public static string GetItemId(ExternalDataType currData)
        {
            string val = string.Empty;
            if (null == currData) { return val; }

            IDictionary<string, string> properties = currData.GetPropertiesInformation();
            // Only a null instance gives an empty string; a missing ItemId property gives null.
            properties.TryGetValue(BIM360ExternalDataTypeServer.LinkProperties.ItemId.ToString(), out val);
            return val;
        }

        /// <summary>
        /// Gets context specific external data type project ID
        /// </summary>
        public static string GetProjectId(ExternalDataType currData)
        {
            string val = string.Empty;
            if (null == currData) { return val; }

            IDictionary<string, string> properties = currData.GetPropertiesInformation();
            // Only a null instance gives an empty string; a missing ProjectId property gives null.
            properties.TryGetValue(BIM360ExternalDataTypeServer.LinkProperties.ProjectId.ToString(), out val);
            return val;
        }

        /// <summary>
        /// Gets the display name for a link given its item ID stored in the external data type
        /// </summary>
        /// <param name="doc">The host model document</param>
        /// <param name="projectUid">The 'projectUlk' property value of the external model</param>
        /// <param name="itemId">The 'ItemId' property value of the external model</param>
        public static string GetDisplayName(Document doc, string projectUid, string itemId)
        {
            // The element id of the match is not needed here.
            ExternalDataType match = GetExternalDataTypeInstance(doc, projectUid, itemId, out ElementId _);
            if (match == null)
            {
                return string.Empty;
            }
            return match.DisplayName;
        }

        /// <summary>
        /// Gets context specific external data type version number
        /// </summary>
        public static int GetVersion(ExternalDataType currData)
        {
            int val = 0;
            if (null == currData) { return val; }

            IDictionary<string, string> properties = currData.GetPropertiesInformation();
            if (properties.TryGetValue(BIM360ExternalDataTypeServer.LinkProperties.Version.ToString(), out string value))
            {
                // A value that does not parse leaves 0, the same as a missing property.
                int.TryParse(value, out val);
            }

            return val;
        }

        /// <summary>
        /// Gets the external data type instance for a link given its project and item IDs stored in the external data type
        /// </summary>
        /// <param name="doc">The host model document</param>
        /// <param name="projectUid">The 'projectUlk' property value of the external model</param>
        /// <param name="itemId">The 'ItemId' property value of the external model</param>
        /// <param name="instanceId">The element id of the matching instance, or InvalidElementId if none matches</param>
        public static ExternalDataType GetExternalDataTypeInstance(Document doc, string projectUid, string itemId, out ElementId instanceId)
        {
            // Returns the first instance, in the manager's enumeration order, that passes both
            // checks.
            ExternalDataType match = null;
            instanceId = ElementId.InvalidElementId;
            var availableInstances = ExternalDataTypeManager.GetExternalDataTypeInstances(doc, BIM360ExternalDataTypeServer.Id);
            foreach (var instance in availableInstances)
            {
                // check for matching project UID
                var props = instance.Value.GetPropertiesInformation();
                // An empty or null projectUid skips the project check, so the item ID alone
                // decides the match.
                if (!string.IsNullOrEmpty(projectUid))
                {
                    props.TryGetValue(BIM360ExternalDataTypeServer.LinkProperties.ProjectId.ToString(), out string projUid);
                    // strip leading b. from projectUid when necessary
                    if (projUid != projectUid)
                    {
                        // Replace drops every "b." in the stored ID, so "b.1234" compares equal to
                        // "1234". An ID passed with the prefix already matches on the first
                        // comparison.
                        projUid = projUid?.Replace("b.", string.Empty);
                        if (projUid != projectUid)
                        {
                            continue;
                        }
                    }
                }
                // check for matching item ID
                props.TryGetValue(BIM360ExternalDataTypeServer.LinkProperties.ItemId.ToString(), out string currItemId);
                // Item IDs must match exactly, case included; a null itemId matches an instance
                // that has no ItemId property.
                if (currItemId != itemId)
                {
                    continue;
                }
                match = instance.Value;
                instanceId = instance.Key;
                break;
            }

            return match;
        }

    }
}
