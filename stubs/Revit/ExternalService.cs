// Stand-in for the Revit 2024 API (Autodesk.Revit.DB.ExternalService): a plain in-memory host that lets the add-in run; not Autodesk's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExternalService
{
    public class ExternalServiceId
    {
        private readonly Guid m_guid;

        public ExternalServiceId(Guid guid) { m_guid = guid; }

        public override bool Equals(object obj)
        {
            ExternalServiceId other = obj as ExternalServiceId;
            return other != null && other.m_guid == m_guid;
        }

        public override int GetHashCode() { return m_guid.GetHashCode(); }
    }

    public class ExternalServices
    {
        /// <summary>
        /// This stub defines only these two built-in service ids, and the registry below knows no
        /// others, so GetService gives null for any other id. Revit provides many more built-in
        /// external services.
        /// </summary>
        public static class BuiltInExternalServices
        {
            public static ExternalServiceId DirectContext3DService { get; } = new ExternalServiceId(new Guid("3c2b5f0e-6d1a-4c7e-9a51-0d3e7b2f1a01"));

            public static ExternalServiceId ExternalDataTypeService { get; } = new ExternalServiceId(new Guid("3c2b5f0e-6d1a-4c7e-9a51-0d3e7b2f1a02"));
        }
    }

    public interface IExternalServer
    {
        Guid GetServerId();

        string GetVendorId();

        ExternalServiceId GetServiceId();

        string GetName();

        string GetDescription();
    }

    public class ExternalService
    {
        internal ExternalService() { }
    }

    // Registered servers, plus the active servers of each document (key null: the state set for every document).
    public class MultiServerService : ExternalService
    {
        private readonly List<IExternalServer> m_servers = new List<IExternalServer>();
        private readonly Dictionary<Document, List<Guid>> m_active = new Dictionary<Document, List<Guid>>();
        private readonly List<Guid> m_enabled = new List<Guid>();

        internal MultiServerService() { }

        public void AddServer(IExternalServer server)
        {
            RemoveServer(server.GetServerId());
            m_servers.Add(server);
        }

        public void RemoveServer(Guid serverId)
        {
            m_servers.RemoveAll(s => s.GetServerId() == serverId);
        }

        public IExternalServer GetServer(Guid serverId)
        {
            return m_servers.FirstOrDefault(s => s.GetServerId() == serverId);
        }

        public IList<Guid> GetRegisteredServerIds()
        {
            return m_servers.Select(s => s.GetServerId()).ToList();
        }

        public void SetServerState(Guid serverId, Document document, bool enabled)
        {
            List<Guid> ids = Active(document);
            ids.Remove(serverId);
            if (enabled)
            {
                ids.Add(serverId);
            }
        }

        public IList<Guid> GetActiveServerIds(Document document)
        {
            return new List<Guid>(Active(document));
        }

        public void SetActiveServers(IList<Guid> serverIds, Document document)
        {
            List<Guid> ids = Active(document);
            ids.Clear();
            ids.AddRange(serverIds.Distinct());
        }

        private List<Guid> Active(Document document)
        {
            if (document == null)
            {
                return m_enabled;
            }
            List<Guid> ids;
            if (!m_active.TryGetValue(document, out ids))
            {
                m_active[document] = ids = new List<Guid>();
            }
            return ids;
        }
    }

    public static class ExternalServiceRegistry
    {
        private static readonly Dictionary<ExternalServiceId, MultiServerService> s_services = new Dictionary<ExternalServiceId, MultiServerService>
        {
            { ExternalServices.BuiltInExternalServices.DirectContext3DService, new MultiServerService() },
            { ExternalServices.BuiltInExternalServices.ExternalDataTypeService, new MultiServerService() },
        };

        public static ExternalService GetService(ExternalServiceId serviceId)
        {
            MultiServerService service;
            return s_services.TryGetValue(serviceId, out service) ? service : null;
        }
    }
}
