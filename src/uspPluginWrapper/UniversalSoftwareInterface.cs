/*
 * Exposes a Tdm-backed store to a COM host through the ni_dataplugin interfaces. RootFactory is
 * the COM entry point. Group adapts one group key of a Tdm to IGroup and IProperties. Group
 * fetches its channel keys and custom property names on first use through the Utils helpers, which
 * fill a null cache and leave a filled one alone. Values come from Tdm.ElementGetPropertyValue,
 * where a plain Object means no value.
 */
using System;
using TELRAVIK.USI;
using ni_dataplugin;

namespace uspPluginWrapper
{
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("80DAFF74-8791-3098-BB5E-FC2374B88771")]
    [System.Runtime.InteropServices.ProgId("uspPluginWrapper.DataPlugin.NI.1")]
    public class RootFactory : IRootFactory
    {
        #region IRootFactory Members

        /// <summary>
        /// Each call returns a new Root, so callers never share one.
        /// </summary>
        public IRoot Get()
        {
            return new Root();
        }

        #endregion
    }

    internal static class Utils
    {
        /// <summary>
        /// Fetches custom properties only (base false, custom true), and only while the cache is
        /// null. An empty array counts as filled and is not fetched again.
        /// </summary>
        public static void InitCustomProperties(Tdm tdm, int elem, ref string[] propertyNames)
        {
            if (propertyNames == null)
            {
                propertyNames = tdm.ElementGetPropertyNames(elem, false, true);
            }
        }

        /// <summary>
        /// Fills the cache with the relation's element keys once. Every later call reuses those
        /// keys.
        /// </summary>
        public static void InitRelation(Tdm tdm, int elem, string relationName, ref Int32[] relationIds)
        {
            if (relationIds == null)
            {
                relationIds = tdm.ElementGetRelations(elem, relationName);
            }
        }

        /// <summary>
        /// For an index past the end, returns 0 and leaves both ref arguments untouched. Otherwise
        /// it sets them and returns 1. A plain Object value from Tdm (missing or unsupported) is
        /// reported as an empty string.
        /// </summary>
        public static uint GetCustomProperty(Tdm tdm, int elem, string[] propertyNames, uint propertyIndex, ref string propertyName, ref object propertyValue)
        {
            if (propertyIndex >= propertyNames.Length)
            {
                return 0;
            }

            propertyName = propertyNames[propertyIndex];

            Object val = tdm.ElementGetPropertyValue(elem, propertyName);
            if (null != val && val.GetType() != typeof(Object))
            {
                propertyValue = val;
            }
            else
            {
                propertyValue = "";
            }

            return 1;
        }

        /// <summary>
        /// Any type not listed, eEnumUsi included, throws rather than mapping to a default.
        /// </summary>
        public static eNiChannelValueType UsiTypeToChannelValueType(tUsiType usiType)
        {
            switch (usiType)
            {
                case tUsiType.eInt8Usi:
                    return eNiChannelValueType.NI_CVT_I1;
                case tUsiType.eInt16Usi:
                    return eNiChannelValueType.NI_CVT_I2;
                case tUsiType.eInt32Usi:
                    return eNiChannelValueType.NI_CVT_I4;
                case tUsiType.eInt64Usi:
                    return eNiChannelValueType.NI_CVT_I8;
                case tUsiType.eUInt8Usi:
                    return eNiChannelValueType.NI_CVT_UI1;
                case tUsiType.eUInt16Usi:
                    return eNiChannelValueType.NI_CVT_UI2;
                case tUsiType.eUInt32Usi:
                    return eNiChannelValueType.NI_CVT_UI4;
                case tUsiType.eUInt64Usi:
                    return eNiChannelValueType.NI_CVT_UI8;
                case tUsiType.eFloat32Usi:
                    return eNiChannelValueType.NI_CVT_R4;
                case tUsiType.eFloat64Usi:
                    return eNiChannelValueType.NI_CVT_R8;
                case tUsiType.eTimeUsi:
                    return eNiChannelValueType.NI_CVT_DATE;
                case tUsiType.eStringUsi:
                    return eNiChannelValueType.NI_CVT_BSTR;
                default:
                    throw new System.Exception("usiType can not be converted to channel value type");
            }
        }
    }

    internal class Group : IGroup, IProperties
    {
        private Tdm tdm_;
        private int groupId_;
        /// <summary>
        /// Null until GetNumberOfChannels or GetChannel first fills it from the channels relation.
        /// </summary>
        private int[] channelIds_;
        /// <summary>
        /// Null until the first custom property call fills it.
        /// </summary>
        private String[] propNames_;

        public Group(Tdm tdm, int groupId)
        {
            tdm_ = tdm;
            groupId_ = groupId;
        }

        #region IGroup Members

        public uint GetNumberOfChannels()
        {
            Utils.InitRelation(tdm_, groupId_, Constants.channels, ref channelIds_);

            return Convert.ToUInt32(channelIds_.Length);
        }

        /// <summary>
        /// The index is checked against the cached key list. Each call wraps the same key in a new
        /// Channel.
        /// </summary>
        public IChannel GetChannel(uint channelIndex)
        {
            Utils.InitRelation(tdm_, groupId_, Constants.channels, ref channelIds_);

            if (channelIndex >= channelIds_.Length)
            {
                throw new System.Exception("Illegal channel index!");
            }

            return new Channel(tdm_, channelIds_[channelIndex]);
        }

        /// <summary>
        /// A group with no readable name gives an empty string; any other value is converted with
        /// ToString.
        /// </summary>
        public string GetName()
        {
            Object val = tdm_.ElementGetPropertyValue(groupId_, Constants.name);
            if (null == val || val.GetType() == typeof(Object))
            {
                return "";
            }

            return val.ToString();
        }

        public string GetDescription()
        {
            Object val = tdm_.ElementGetPropertyValue(groupId_, Constants.description);
            if (null == val || val.GetType() == typeof(Object))
            {
                return "";
            }

            return val.ToString();
        }

        #endregion

        #region IProperties Members

        public uint CountCustomProperties()
        {
            Utils.InitCustomProperties(tdm_, groupId_, ref propNames_);

            return Convert.ToUInt32(propNames_.Length);
        }

        /// <summary>
        /// Index order follows the cached names: base attributes are excluded, so index 0 is the
        /// first custom property.
        /// </summary>
        public uint GetCustomProperty(uint propertyIndex, ref string propertyName, ref object propertyValue)
        {
            Utils.InitCustomProperties(tdm_, groupId_, ref propNames_);
            return Utils.GetCustomProperty(tdm_, groupId_, propNames_, propertyIndex, ref propertyName, ref propertyValue);
        }

        #endregion
    }
}
