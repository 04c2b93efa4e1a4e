using LandeRen.Foundation.Common;
using LandeRen.Foundation.Web;

namespace LandeRen.Foundation.Security.JWT
{
    public abstract class JWTIdentity
    {
        /// <summary>
        /// Service ID that is unique within the domain
        /// </summary>
        public abstract ServiceId ServiceId { get; }
        public abstract IServiceType ServiceType { get; }
        public abstract TenantId TenantId { get; }

        /// <summary>
        /// User Principle Name.  May be any arbitrary string, but typically identifies a specific user and the domain ({user}@{domain}) since it should be unique.
        /// </summary>
        public virtual string UPN
        {
            get
            {
                // With no service id the UPN falls back to the bare FQDN, so two identities
                // differing only by a null service id share the same UPN.
                if (ServiceId == null) return FQDN;
                else return ServiceId + "@" + FQDN;
            }
        }

        /// <summary>
        /// Fully Qualified Domain Name.  Service name and tenant id are typically used as the domain, but any arbitrary domain name can be used.
        /// </summary>
        public virtual string FQDN
        {
            get
            {
                // Throws if ServiceType or TenantId is null; both are required to form the domain.
                return ServiceType.AppName + "." + TenantId.Value;
            }
        }

        public override bool Equals(object obj)
        {
            var id = obj as JWTIdentity;
            if (id == null) return false;
            // Identities are equal when the FQDN matches and the UPN too unless one has no service
            // id, so a service-specific identity equals its tenant-wide identity with the same app
            // and tenant, but not another service's.
            return FQDN == id.FQDN && (ServiceId == null || id.ServiceId == null || UPN == id.UPN);
        }

        /// <summary>
        /// Concrete identity whose FQDN and UPN are computed once at construction and never change
        /// afterwards.
        /// </summary>
        public class Identity : JWTIdentity
        {
            private ServiceId serviceId;
            private IServiceType serviceType;
            private TenantId tenantId;
            private string upn;
            private string fqdn;

            public Identity(ServiceId serviceId, IServiceType serviceType, TenantId tenantId)
            {
                this.serviceId = serviceId;
                this.serviceType = serviceType;
                this.tenantId = tenantId;
                // serviceType must be non-null here; with no tenant id the FQDN is the app name.
                fqdn = tenantId == null ? serviceType.AppName : serviceType.AppName + "." + tenantId.Value;
                // Uses serviceId.Value explicitly rather than relying on string concatenation of
                // the ServiceId object.
                upn = serviceId != null ? serviceId.Value + "@" + FQDN : FQDN;
            }

            public override ServiceId ServiceId
            {
                get
                {
                    return serviceId;
                }
            }

            public override IServiceType ServiceType
            {
                get
                {
                    return serviceType;
                }
            }

            public override TenantId TenantId
            {
                get
                {
                    return tenantId;
                }
            }

            public override string FQDN
            {
                get
                {
                    return fqdn;
                }
            }

            public override string UPN
            {
                get
                {
                    return upn;
                }
            }
        }

        public static JWTIdentity GetIdentity(IServiceType serviceType)
        {
            // Passes a null tenant id, so the FQDN is the app name alone.
            return GetIdentity(serviceType, null, null);
        }

        public static JWTIdentity GetIdentity(IServiceType serviceType, TenantId tenantId)
        {
            return GetIdentity(serviceType, tenantId, null);
        }

        public static JWTIdentity GetIdentity(IServiceType serviceType, TenantId tenantId, ServiceId serviceId)
        {
            return new Identity(serviceId, serviceType, tenantId);
        }
    }
}
