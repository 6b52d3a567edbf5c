using TELRAVIK.USI;
using ni_dataplugin;
using System;
using System.Linq;

namespace uspPluginWrapper
{
    /// <summary>
    /// Implements <see cref="ni_dataplugin.IChannel"/> by calling methods defined by the USI interface for .Net.
    /// </summary>
    internal class Channel : IChannel, IProperties
    {
        private Tdm tdm_;
        private int channelId_;
        private ulong length_;
        private eNiChannelValueType dataType_;
        private string[] propNames_;


        public Channel(Tdm tdm, int channelId)
        {
            tdm_ = tdm;
            channelId_ = channelId;
            //  Get the channel type - once when constructed
            tUsiType dataType;
            // Type and length are read once here and cached, so GetLength and GetDataType never
            // query the file again.
            tdm_.ChannelGetTypeAndSize(channelId, out dataType, out length_);
            dataType_ = Utils.UsiTypeToChannelValueType(dataType);
        }

        public string GetUnit()
        {
            //  The USI method ChannelGetUnit seems to be broken - some channels have no unit - get the property
            object result = tdm_.ElementGetPropertyValue(channelId_, Constants.unit);
            // A null or bare object result is treated as no unit and gives an empty string.
            return result != null && result.GetType() != typeof(System.Object) ? result.ToString() : "";
        }

        public double GetMinimum()
        {
            //  The USI method ChannelGetDataRange seems to be broken (seem to return the min and max for the 
            //  entire TDMS file not just this channel).
            //  Get from the properties instead.
            object result = tdm_.ElementGetPropertyValue(channelId_, Constants.minimum);
            // A missing value, a bare object or a non-convertible value all give NaN rather than
            // throwing.
            return result != null && result.GetType() != typeof(System.Object) && result is IConvertible ? ((IConvertible)result).ToDouble(null) : double.NaN;
        }

        public double GetMaximum()
        {
            //  The USI method ChannelGetDataRange seems to be broken (seem to return the min and max for the 
            //  entire TDMS file not just this channel).
            //  Get from the properties instead.
            object result = tdm_.ElementGetPropertyValue(channelId_, Constants.maximum);
            return result != null && result.GetType() != typeof(System.Object) && result is IConvertible ? ((IConvertible)result).ToDouble(null) : double.NaN;
        }

        public ulong GetLength()
        {
            return length_;
        }

        public uint GetDataType()
        {
            return (uint)dataType_;
        }

        public void GetValues(ulong numberToSkip, uint numberToTake, ref object valueContainer)
        {
            ulong length = GetLength();

            // A skip equal to the length is allowed and yields an empty read; only a skip past the
            // end throws.
            if (numberToSkip > length)
            {
                throw new System.Exception("Illegal index!");
            }

            // The subtraction cannot underflow because of the check above. For example, a length
            // of 100, a skip of 90 and a take of 20 give a read of 10.
            int read = (int)Math.Min(numberToTake, length - numberToSkip);
            // When the skip equals the length, or the take is zero, nothing is read and
            // valueContainer keeps whatever it held on entry.
            if (read == 0)
            {
                return;
            }

            valueContainer = tdm_.ChannelGetValues(channelId_, numberToSkip, Convert.ToUInt64(read));
        }

        public uint IsImplicit()
        {
            // 0 tells the host the values are stored explicitly rather than computed.
            return 0;
        }

        public uint IsRawLinear(double offset, double factor)
        {
            return 0;
        }

        public ulong GetFlagsLength()
        {
            return 0;
        }

        public void GetFlags(ulong numberToSkip, uint numberToTake, ref object valueContainer)
        {
            ulong length = GetFlagsLength();
            // The flags length is always 0, so only a skip of 0 passes, and no flags are ever
            // written.
            if (numberToSkip > length)
            {
                throw new System.Exception("Illegal index!");
            }
        }

        public string GetName()
        {
            object result = tdm_.ElementGetPropertyValue(channelId_, Constants.name);
            return result != null && result.GetType() != typeof(System.Object) ? result.ToString() : "";
        }

        public string GetDescription()
        {
            object result = tdm_.ElementGetPropertyValue(channelId_, Constants.description);
            return result != null && result.GetType() != typeof(System.Object) ? result.ToString() : "";
        }

        public uint CountCustomProperties()
        {
            // Initialise here as well as in GetCustomProperty so propNames_ is filled whichever
            // method the host calls first.
            Utils.InitCustomProperties(tdm_, channelId_, ref propNames_);
            return Convert.ToUInt32(propNames_.Length);
        }

        public uint GetCustomProperty(uint propertyIndex, ref string propertyName, ref object propertyValue)
        {
            Utils.InitCustomProperties(tdm_, channelId_, ref propNames_);
            return Utils.GetCustomProperty(tdm_, channelId_, propNames_, propertyIndex, ref propertyName, ref propertyValue);
        }
    }
}
