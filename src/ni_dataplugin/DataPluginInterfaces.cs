/*
 * Declares the COM contract between a data plugin host and the plugin, without any implementation.
 * IRootFactory.Get hands out an IRoot, the root hands out IGroup objects by index, and each group
 * hands out IChannel objects by index. All three levels inherit IProperties for name, description
 * and indexed custom properties. eNiChannelValueType lists the numeric type codes a channel can
 * report.
 */
using System;
using System.Runtime.InteropServices;

namespace ni_dataplugin {

/// <summary>
/// InterfaceIsIUnknown exposes the methods through a plain vtable in declaration order, so
/// reordering, inserting or removing members breaks callers compiled against this layout.
/// </summary>
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComVisible(true)]
[Guid("2CE9A533-8115-4bd8-A8A6-C3B0A42BA981")]
public interface IChannel : IProperties {
  ulong GetLength();
  uint GetDataType();
  string GetUnit();
  double GetMinimum();
  double GetMaximum();
  void GetValues(ulong numberToSkip, uint numberToTake, ref object valueContainer);
  uint IsImplicit();
  uint IsRawLinear(double offset, double factor);
  ulong GetFlagsLength();
  void GetFlags(ulong numberToSkip, uint numberToTake, ref object valueContainer);
}

[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComVisible(true)]
[Guid("EEE10A78-1DF9-4b23-9670-20A7019F3712")]
public interface IGroup : IProperties {
  uint GetNumberOfChannels();
  IChannel GetChannel(uint channelIndex);
}

[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComVisible(true)]
[Guid("B95B9F5E-E8AC-4b1d-9288-F23E723B3836")]
public interface IProperties {
  string GetName();
  string GetDescription();
  uint CountCustomProperties();
  uint GetCustomProperty(uint propertyIndex, ref string propertyName, ref object propertyValue);
}

[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComVisible(true)]
[Guid("C24068DF-C8B9-426d-B49C-2F51CD8BB50E")]
public interface IRoot : IProperties {
  void Initialize(string fileName);
  void Close();
  uint GetNumberOfGroups();
  IGroup GetGroup(uint groupIndex);
  string GetTitle();
  string GetAuthor();
  DateTime GetDate();
  void SetParameter(string paramString);
  void OpenedByIndexer(uint reserved);
}

[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
[ComVisible(true)]
[Guid("C6BA99F0-9AAB-4b2f-BA28-EE4AE87B1B5A")]
public interface IRootFactory {
  IRoot Get();
}

/// <summary>
/// These values are fixed codes handed across the interface, not a sequence, so members must not be
/// renumbered or reordered to be sequential.
/// </summary>
internal enum eNiChannelValueType : int {
  NI_CVT_I1 = 16,
  NI_CVT_I2 = 2,
  NI_CVT_I4 = 3,
  NI_CVT_I8 = 20,
  NI_CVT_UI1 = 17,
  NI_CVT_UI2 = 18,
  NI_CVT_UI4 = 19,
  NI_CVT_UI8 = 21,
  NI_CVT_R4 = 4,
  NI_CVT_R8 = 5,
  NI_CVT_DATE = 7,
  NI_CVT_BSTR = 8,
}
}
