using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Locking
{
	/// <summary>
	/// Opens the user's mail program with a prepared message through Simple MAPI (mapi32.dll, MAPISendMail).
	/// </summary>
	internal class MAPI
	{
		const int MAPI_LOGON_UI = 0x00000001;
		const int MAPI_DIALOG = 0x00000008;
		const int MAPI_TO = 1;
		const int MAPI_CC = 2;

		readonly List<MapiRecipDesc> mRecipients = new List<MapiRecipDesc>();
		readonly List<string> mAttachments = new List<string>();

		public bool AddRecipientTo(string email) => AddRecipient(email, MAPI_TO);
		public bool AddRecipientCC(string email) => AddRecipient(email, MAPI_CC);

		public void AddAttachment(string file)
		{
			if (!string.IsNullOrEmpty(file))
				mAttachments.Add(file);
		}

		/// <summary>
		/// Shows the mail program's compose window. Returns "" on success, else the error text.
		/// </summary>
		public string SendMailPopup(string subject, string body, nint parentWinHandle)
		{
			var msg = new MapiMessage { subject = subject, noteText = body };
			var recips = GetRecipients(out msg.recipCount);
			var files = GetAttachments(out msg.fileCount);
			msg.recips = recips;
			msg.files = files;
			try
			{
				var err = MAPISendMail(IntPtr.Zero, (IntPtr)parentWinHandle, msg, MAPI_LOGON_UI | MAPI_DIALOG, 0);
				return (err == 0 || err == 1) ? "" : GetError(err);
			}
			finally
			{
				Free(recips, msg.recipCount, typeof(MapiRecipDesc));
				Free(files, msg.fileCount, typeof(MapiFileDesc));
				mRecipients.Clear();
				mAttachments.Clear();
			}
		}

		bool AddRecipient(string email, int type)
		{
			if (string.IsNullOrEmpty(email))
				return false;
			mRecipients.Add(new MapiRecipDesc { name = email, address = "SMTP:" + email, recipClass = type });
			return true;
		}

		IntPtr GetRecipients(out int count)
		{
			count = mRecipients.Count;
			if (count == 0)
				return IntPtr.Zero;
			var size = Marshal.SizeOf(typeof(MapiRecipDesc));
			var ptr = Marshal.AllocHGlobal(count * size);
			for (int i = 0; i < count; i++)
				Marshal.StructureToPtr(mRecipients[i], ptr + i * size, false);
			return ptr;
		}

		IntPtr GetAttachments(out int count)
		{
			count = mAttachments.Count;
			if (count == 0)
				return IntPtr.Zero;
			var size = Marshal.SizeOf(typeof(MapiFileDesc));
			var ptr = Marshal.AllocHGlobal(count * size);
			for (int i = 0; i < count; i++)
			{
				var f = new MapiFileDesc { position = -1, path = mAttachments[i], name = Path.GetFileName(mAttachments[i]) };
				Marshal.StructureToPtr(f, ptr + i * size, false);
			}
			return ptr;
		}

		static void Free(IntPtr ptr, int count, Type type)
		{
			if (ptr == IntPtr.Zero)
				return;
			var size = Marshal.SizeOf(type);
			for (int i = 0; i < count; i++)
				Marshal.DestroyStructure(ptr + i * size, type);
			Marshal.FreeHGlobal(ptr);
		}

		static string GetError(int err)
		{
			switch (err)
			{
				case 2: return "MAPI failure";
				case 3: return "Login failure";
				case 5: return "Insufficient memory";
				case 9: return "Too many recipients";
				case 11: return "Attachment not found";
				case 12: return "Attachment open failure";
				case 14: return "Unknown recipient";
				case 15: return "Bad recipient type";
				case 21: return "Ambiguous recipient";
				case 25: return "Invalid recipients";
				case 26: return "Attachment write failure";
				default: return "MAPI error " + err;
			}
		}

		[DllImport("MAPI32.DLL", CharSet = CharSet.Ansi)]
		static extern int MAPISendMail(IntPtr session, IntPtr hwnd, MapiMessage message, int flags, int reserved);

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		class MapiMessage
		{
			public int reserved;
			public string subject;
			public string noteText;
			public string messageType;
			public string dateReceived;
			public string conversationID;
			public int flags;
			public IntPtr originator;
			public int recipCount;
			public IntPtr recips;
			public int fileCount;
			public IntPtr files;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		struct MapiRecipDesc
		{
			public int reserved;
			public int recipClass;
			public string name;
			public string address;
			public int eIDSize;
			public IntPtr entryID;
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		struct MapiFileDesc
		{
			public int reserved;
			public int flags;
			public int position;
			public string path;
			public string name;
			public IntPtr type;
		}
	}
}
