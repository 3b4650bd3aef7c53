// Stand-in for the COM interop library "pfcls" of PTC Creo Parametric, a CAD host program that can't be had here.
// It declares the members that Creo.Cmd calls. No Creo session exists on this machine: connecting to a running
// Creo or starting one fails as it does where Creo is not running, so no model is ever retrieved through it.
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace pfcls {
	public enum EpfcModelType { EpfcMDL_ASSEMBLY, EpfcMDL_PART, EpfcModelType_nil = 99 }
	public enum EpfcFeatureType { EpfcFEATTYPE_COMPONENT = 80 }

	public interface CCpfcAsyncConnection {
		IpfcAsyncConnection Connect();
		IpfcAsyncConnection Start(string cmdLine, string textPath);
	}

	public class CCpfcAsyncConnectionClass : CCpfcAsyncConnection {
		const int NoServer = unchecked((int)0x800706BA); // RPC_S_SERVER_UNAVAILABLE

		public IpfcAsyncConnection Connect() =>
			throw new COMException("pfcExceptions::XToolkitNotFound: no Creo session is running", NoServer);

		public IpfcAsyncConnection Start(string cmdLine, string textPath) =>
			throw new COMException("pfcExceptions::XToolkitNotFound: Creo can't be started here (" + cmdLine + ")", NoServer);
	}

	public interface IpfcAsyncConnection {
		object Session { get; }
		bool IsRunning();
		void Disconnect();
	}

	public interface IpfcBaseSession {
		string ConnectionId { get; }
		IpfcModel RetrieveModel(IpfcModelDescriptor descr);
		IpfcModel GetModelFromDescr(IpfcModelDescriptor descr);
		string GetCurrentDirectory();
		void ChangeDirectory(string path);
	}

	public interface IpfcModelDescriptor {
		string InstanceName { get; }
		int FileVersion { get; }
	}

	public class CCpfcModelDescriptorClass {
		public IpfcModelDescriptor Create(int type, string instanceName, string genericName) =>
			new ModelDescriptor(instanceName);

		class ModelDescriptor : IpfcModelDescriptor {
			public ModelDescriptor(string name) { InstanceName = name; }
			public string InstanceName { get; }
			public int FileVersion => 0;
		}
	}

	public interface IpfcModel {
		EpfcModelType Type { get; }
		string InstanceName { get; }
		string FileName { get; }
		string Origin { get; }
		IpfcModelDescriptor Descr { get; }
		IpfcModel Copy(string newName, object options);
		void Erase();
		void EraseWithDependencies();
	}

	public interface IpfcSolid {
		IpfcFeatures ListFeaturesByType(bool visibleOnly, EpfcFeatureType type);
	}

	public interface IpfcFeatures {
		int Count { get; }
		object this[int index] { get; }
	}

	public interface IpfcComponentFeat {
		IpfcModelDescriptor ModelDescr { get; }
	}

	public interface IpfcFamilyMember {
		CpfcFamilyTableRows ListRows();
	}

	public interface CpfcFamilyTableRows : IEnumerable {
		int Count { get; }
	}

	public interface IpfcFamilyTableRow {
		IpfcModel CreateInstance();
	}

	public interface IpfcParameterOwner {
		CpfcParameters ListParams();
	}

	public interface CpfcParameters : IEnumerable {
	}

	public interface IpfcParameter {
		IpfcParamValue GetScaledValue();
	}

	public interface IpfcParamValue {
		int discr { get; }
		string StringValue { get; }
		int IntValue { get; }
		bool BoolValue { get; }
		double DoubleValue { get; }
		int NoteId { get; }
	}

	public interface IpfcPart {
		IpfcMaterial CurrentMaterial { get; }
	}

	public interface IpfcMaterial {
		string Name { get; }
	}
}
