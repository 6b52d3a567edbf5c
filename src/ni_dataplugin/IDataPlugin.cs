/*
 * Declares the COM interfaces of a data plugin as a tree: IRootFactory.Get hands out an IRoot,
 * IRoot counts and returns IGroup objects by index, and each IGroup does the same for IChannel
 * objects, all of which share the name, description and custom-property calls of IProperties. In
 * Root the expected order is SetParameter, then Initialize, then the getters, then Close.
 */
using System;

namespace ni_dataplugin
{
    /// <summary>
    /// The values are not contiguous or sorted, so no code should treat them as a range or as
    /// indexes.
    /// </summary>
    internal enum eNiChannelValueType
    {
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
        NI_CVT_BSTR = 8
    }

    /// <summary>
    /// Each Guid is the COM identity of its interface, and with InterfaceIsIUnknown the methods
    /// occupy slots in declaration order, so renumbering, reordering or inserting methods breaks
    /// existing clients.
    /// </summary>
    [System.Runtime.InteropServices.Guid("B95B9F5E-E8AC-4b1d-9288-F23E723B3836")]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    [System.Runtime.InteropServices.ComVisible(true)]
    public interface IProperties
    {
        String GetName();

        String GetDescription();

        uint CountCustomProperties();

        /// <summary>
        /// Root rebuilds its list of property names before this call, so propertyIndex refers to
        /// that list's order.
        /// </summary>
        uint GetCustomProperty(uint propertyIndex,
            ref String propertyName,
            ref Object propertyValue);  
    }

    [System.Runtime.InteropServices.Guid("2CE9A533-8115-4bd8-A8A6-C3B0A42BA981")]
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    public interface IChannel :
      IProperties
    {
        UInt64 GetLength();

        uint GetDataType();

        String GetUnit();

        double GetMinimum();

        double GetMaximum();

        /// <summary>
        /// Reads one page of values: numberToSkip is 64-bit like GetLength, but numberToTake is
        /// 32-bit, so one call reads at most uint.MaxValue values.
        /// </summary>
        void GetValues(UInt64 numberToSkip, uint numberToTake,
            ref System.Object valueContainer);

        uint IsImplicit();

        uint IsRawLinear(double offset, double factor);

        UInt64 GetFlagsLength();

        void GetFlags(UInt64 numberToSkip, uint numberToTake,
            ref System.Object valueContainer);
    }

    [System.Runtime.InteropServices.Guid("EEE10A78-1DF9-4b23-9670-20A7019F3712")]
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    public interface IGroup :
      IProperties
    {
        /// <summary>
        /// Gets the number of channels in this group.
        /// </summary>
        /// <returns>The number of channels in this group.</returns>
        uint GetNumberOfChannels();

        /// <summary>
        /// Gets the channel with the given index.
        /// </summary>
        /// <param name="channelIndex">The zero-based index of the channel to get.</param>
        /// <returns>The channel with the given index.</returns>
        IChannel GetChannel(uint channelIndex);
    }

    [System.Runtime.InteropServices.Guid("C24068DF-C8B9-426d-B49C-2F51CD8BB50E")]
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    public interface IRoot :
      IProperties
    {
        /// <summary>
        /// In Root this opens the file read-only with the plugin name that SetParameter stored, and
        /// every other Root getter reads from the store opened here.
        /// </summary>
        void Initialize(
            String fileName);

        void Close();

        uint GetNumberOfGroups();

        /// <summary>
        /// Zero-based; Root throws when groupIndex is not below the count from GetNumberOfGroups.
        /// </summary>
        IGroup GetGroup(uint groupIndex);

        String GetTitle();

        String GetAuthor();

        DateTime GetDate();

        void SetParameter(
            String paramString);

        void OpenedByIndexer(uint reserved);
    }

  [System.Runtime.InteropServices.Guid("C6BA99F0-9AAB-4b2f-BA28-EE4AE87B1B5A")]
  [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
  [System.Runtime.InteropServices.ComVisible(true)]
  public interface IRootFactory
  {
      IRoot Get();
  }
}
