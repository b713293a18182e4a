/*
 * Wraps the access-control list of an installed Windows service as an ObjectSecurity over
 * ServiceAccessRights. The constructor loads only the Access section for the named service,
 * callers add or remove ServiceAccessRule entries, and Persist writes the changes back under that
 * same name.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Dawn.Win32
{
    // The DACL of an installed service, read and written through the Windows security API by service name.
    public class WindowsServiceSecurity : ObjectSecurity<WindowsServiceSecurity.ServiceAccessRights>
    {
        /// <summary>
        /// Flag values combine with bitwise OR. The nine specific rights add up to 0x1FF, and
        /// SERVICE_ALL_ACCESS is 0xF01FF, which is that mask plus the standard rights in 0xF0000.
        /// </summary>
        [Flags]
        public enum ServiceAccessRights
        {
            SERVICE_QUERY_CONFIG = 0x0001,
            SERVICE_CHANGE_CONFIG = 0x0002,
            SERVICE_QUERY_STATUS = 0x0004,
            SERVICE_ENUMERATE_DEPENDENTS = 0x0008,
            SERVICE_START = 0x0010,
            SERVICE_STOP = 0x0020,
            SERVICE_PAUSE_CONTINUE = 0x0040,
            SERVICE_INTERROGATE = 0x0080,
            SERVICE_USER_DEFINED_CONTROL = 0x0100,
            SERVICE_ALL_ACCESS = 0xF01FF,
        }

        /// <summary>
        /// Gives AccessRule&lt;ServiceAccessRights&gt; a concrete type that callers can construct;
        /// every argument goes to the base unchanged.
        /// </summary>
        public class ServiceAccessRule : AccessRule<ServiceAccessRights>
        {
            public ServiceAccessRule(IdentityReference identity, ServiceAccessRights rights, AccessControlType type)
                : base(identity, rights, type)
            {
            }
        }

        private readonly string _serviceName;

        public WindowsServiceSecurity(string serviceName)
            : base(false, ResourceType.Service, serviceName, AccessControlSections.Access)
        {
            _serviceName = serviceName;
        }

        public void Persist()
        {
            // The name stored by the constructor is reused here, so the write goes to the same
            // service that was read.
            Persist(_serviceName);
        }
    }
}
