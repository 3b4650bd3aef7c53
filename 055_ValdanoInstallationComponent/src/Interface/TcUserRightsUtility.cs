using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Valdano.Installation.Component.Interface
{
    /// <summary>Grants or denies Windows logon rights to an account (local security policy).</summary>
    public static class TcUserRightsUtility
    {
        public static void AllowLogonAsService(string userName)
        {
            AddRight(userName, "SeServiceLogonRight");
        }

        public static void DenyInteractiveLogon(string userName)
        {
            AddRight(userName, "SeDenyInteractiveLogonRight");
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        private const uint POLICY_CREATE_ACCOUNT = 0x10;
        private const uint POLICY_LOOKUP_NAMES = 0x800;

        [DllImport("advapi32.dll", PreserveSig = true)]
        private static extern uint LsaOpenPolicy(IntPtr systemName, ref LSA_OBJECT_ATTRIBUTES objectAttributes, uint desiredAccess, out IntPtr policyHandle);

        [DllImport("advapi32.dll", SetLastError = true, PreserveSig = true)]
        private static extern uint LsaAddAccountRights(IntPtr policyHandle, byte[] accountSid, LSA_UNICODE_STRING[] userRights, int countOfRights);

        [DllImport("advapi32.dll")]
        private static extern uint LsaClose(IntPtr policyHandle);

        [DllImport("advapi32.dll")]
        private static extern int LsaNtStatusToWinError(uint status);

        private static void AddRight(string userName, string right)
        {
            var sid = (SecurityIdentifier)new NTAccount(userName).Translate(typeof(SecurityIdentifier));
            var sidBytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(sidBytes, 0);

            var attributes = new LSA_OBJECT_ATTRIBUTES { Length = Marshal.SizeOf(typeof(LSA_OBJECT_ATTRIBUTES)) };
            var status = LsaOpenPolicy(IntPtr.Zero, ref attributes, POLICY_CREATE_ACCOUNT | POLICY_LOOKUP_NAMES, out var policy);
            if (status != 0)
                throw new Win32Exception(LsaNtStatusToWinError(status));
            try
            {
                var rights = new[] { new LSA_UNICODE_STRING { Buffer = right, Length = (ushort)(right.Length * 2), MaximumLength = (ushort)((right.Length + 1) * 2) } };
                status = LsaAddAccountRights(policy, sidBytes, rights, 1);
                if (status != 0)
                    throw new Win32Exception(LsaNtStatusToWinError(status));
            }
            finally
            {
                LsaClose(policy);
            }
        }
    }
}
