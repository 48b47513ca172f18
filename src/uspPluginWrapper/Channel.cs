using System;

namespace uspPluginWrapper
{
  internal class Channel : ni_dataplugin.IChannel, ni_dataplugin.IProperties
  {
    private NI.USI.Tdm        tdm_; 
    private int               channelId_;  
    private string[]          propNames_;
    private ni_dataplugin.eNiChannelValueType dataType_;
    private UInt64                            length_;
    /// <summary>
    /// Constructor
    /// </summary>
    public Channel(NI.USI.Tdm tdm, int channelId) 
    {
      tdm_ = tdm;
      channelId_ = channelId;
      NI.USI.tUsiType type;
      // Type and length are read once here, so later GetLength calls do not go back to the file.
      tdm_.ChannelGetTypeAndSize(channelId_, out type, out length_);
      dataType_ = Utils.UsiTypeToChannelValueType(type);
    }

    /// <summary>
    /// Whats he base unit of this channel (e.g. seconds for time axis)
    /// </summary>
    public string GetUnit()
    {
      Object tmp = tdm_.ElementGetPropertyValue(channelId_, Constants.unit);
      // A missing property comes back as a bare object and is turned into an empty string.
      return (null != tmp) && (typeof(Object) != tmp.GetType()) ? tmp.ToString() : "";
    }
    
    /// <summary>
    /// Minimum value of the channel as stored in the file
    /// </summary>
    public double GetMinimum()
    {
      Object tmp = tdm_.ElementGetPropertyValue(channelId_, Constants.minimum);
      // Values that cannot be converted, such as arrays, give NaN.
      return ((null != tmp) && (typeof(Object) != tmp.GetType()) && (tmp is System.IConvertible)) ? ((System.IConvertible)tmp).ToDouble(null) : System.Double.NaN;
    }

    /// <summary>
    /// Maximum value of the channel as stored in the file
    /// </summary>
    public double GetMaximum()
    {
      Object tmp = tdm_.ElementGetPropertyValue(channelId_, Constants.maximum);
      return ((null != tmp) && (typeof(Object) != tmp.GetType()) && (tmp is System.IConvertible)) ? ((System.IConvertible)tmp).ToDouble(null) : System.Double.NaN;                   
    }

    /// <summary>
    /// Number of values in the channel
    /// </summary>
    public UInt64 GetLength()
    {
      return length_;
    }

    /// <summary>
    /// Value type of the channel
    /// </summary>
    public uint GetDataType()
    {
      return (uint)dataType_;
    }

    /// <summary>
    /// Reads up to numberToTake values of the channel after skipping numberToSkip values.
    /// </summary>
    /// <param name="numberToSkip">
    /// the number of values to skip.
    /// </param>
    /// <param name="numberToTake">
    /// the maximum number of values to read. 
    /// </param>
    public void GetValues(UInt64 numberToSkip, UInt32 numberToTake, ref Object valueContainer)
    {
      UInt64 length = GetLength();
      // Skipping exactly the length is allowed and reads nothing.
      if (numberToSkip > length) 
      {
        throw new System.Exception("Illegal index!");
      }
      // For example, length 100, skip 90 and take 50 gives 10; the result is cast to int, so it
      // must fit.
      int size = (int)System.Math.Min(numberToTake, length - numberToSkip);
      // With nothing to read, valueContainer is left as the caller passed it.
      if (0 == size)
        return;

      valueContainer = tdm_.ChannelGetValues(
                                            channelId_, 
                                            numberToSkip,
                                            System.Convert.ToUInt64(size));                  
    }
    
    /// <summary>
    /// Tells whether the channel is implicit
    /// </summary>
    /// <returns>no implicit channel</returns>
    public UInt32 IsImplicit()
    {
      return 0;
    }
    
    /// <summary>
    /// Tells whether the channel has a linear raw scaling
    /// </summary>
    /// <returns>no linear raw scaling</returns>
    public UInt32 IsRawLinear(double offset, double factor)
    {
      return 0;
    }

    /// <summary>
    /// No flags are provided.
    /// </summary>
    public UInt64 GetFlagsLength()
    {
      return 0;
    }

    /// <summary>
    /// No flags are provided; only the index is checked.
    /// </summary>
    public void GetFlags(UInt64 numberToSkip, UInt32 numberToTake, ref Object valueContainer)
    {      
        UInt64 flagLength = GetFlagsLength();
      // The flag length is always 0, so any skip above 0 throws.
      if (numberToSkip > flagLength) 
      {
        throw new System.Exception("Illegal index!");
      }
    }
    
    /// <summary>
    /// Name of the channel
    /// </summary>
    public string GetName()
    {
      Object tmp = tdm_.ElementGetPropertyValue(channelId_, Constants.name);
      return (null !=tmp) && (typeof(Object) != tmp.GetType()) ? tmp.ToString() : "";
    }
    
    /// <summary>
    /// Description of the channel
    /// </summary>
    public string GetDescription()
    {
      Object tmp = tdm_.ElementGetPropertyValue(channelId_, Constants.description);
      return (null !=tmp) && (typeof(Object) != tmp.GetType()) ? tmp.ToString() : "";
    }

    /// <summary>
    /// Returns the number of custom properties.
    /// </summary>
    public UInt32 CountCustomProperties()
    {
      // The names are filled in once on the first call and kept for later calls.
      Utils.InitCustomProperties(tdm_, channelId_, ref propNames_);
      return System.Convert.ToUInt32(propNames_.Length);
    }
    
    /// <summary>
    /// Returns a custom poperty choice by index.
    /// </summary>  
    public UInt32 GetCustomProperty(UInt32 propertyIndex, ref string propertyName, ref Object propertyValue) 
    {
      Utils.InitCustomProperties(tdm_, channelId_, ref propNames_);
      return Utils.GetCustomProperty(tdm_, channelId_, propNames_, propertyIndex, ref propertyName, ref propertyValue);
    }
  }
}
