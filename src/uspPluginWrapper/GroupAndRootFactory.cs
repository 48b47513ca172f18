using System;
using System.Runtime.InteropServices;

namespace uspPluginWrapper
{
  /// <summary>
  /// Implementation of a group of channels
  /// </summary>
  internal class Group : ni_dataplugin.IGroup, ni_dataplugin.IProperties
  {
    private NI.USI.Tdm tdm_;
    private int        groupId_;
    private int[]      channelIds_;
    private string[]   propNames_;
    
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="tdm"></param>
    /// <param name="groupId"></param>
    public Group(NI.USI.Tdm tdm, int groupId)
    {
      tdm_ = tdm;
      groupId_ = groupId;
    }
    
    /// <summary>
    /// Number of channels in this group
    /// </summary>
    public UInt32 GetNumberOfChannels()       
    {
      
      // Channel keys are looked up lazily and cached for this group.
      Utils.InitRelation(tdm_, groupId_, Constants.channels, ref channelIds_);
      return System.Convert.ToUInt32(channelIds_.Length);
    }
    
    /// <summary>
    /// Channel by index
    /// </summary>
    /// <param name="channelIndex"></param>
    public ni_dataplugin.IChannel GetChannel(UInt32 channelIndex)
    {
      Utils.InitRelation(tdm_, groupId_, Constants.channels, ref channelIds_);
      if (channelIndex >= channelIds_.Length) 
      {
        throw new System.Exception("Illegal channel index!");
      }
      // A new Channel is built on every call, and each build reads the type and size again.
      return new Channel(tdm_, channelIds_[channelIndex]);
    }

    /// <summary>
    /// Name of the group
    /// </summary>
    public string GetName()
    {
      Object tmp = tdm_.ElementGetPropertyValue(groupId_, Constants.name);
      return (null !=tmp) && (typeof(Object) != tmp.GetType()) ? tmp.ToString() : "";
    }

    /// <summary>
    /// Description of the group
    /// </summary>
    public string GetDescription()
    {
      Object tmp = tdm_.ElementGetPropertyValue(groupId_, Constants.description);
      return (null !=tmp) && (typeof(Object) != tmp.GetType()) ? tmp.ToString() : "";
    }
    
    /// <summary>
    /// Returns the number of custom properties.
    /// </summary>
    public UInt32 CountCustomProperties()
    {
      Utils.InitCustomProperties(tdm_, groupId_, ref propNames_);
      return System.Convert.ToUInt32(propNames_.Length);
    }
    
    /// <summary>
    /// Returns a custom poperty choice by index.
    /// </summary>  
    public UInt32 GetCustomProperty(UInt32 propertyIndex, ref string propertyName, ref Object propertyValue) 
    {
      Utils.InitCustomProperties(tdm_, groupId_, ref propNames_);
      return Utils.GetCustomProperty(tdm_, groupId_, propNames_, propertyIndex, ref propertyName, ref propertyValue);
    }
  }

  /// <summary>
  /// COM factory that creates the root of the data plugin.
  /// </summary>
  [ComVisible(true), 
  ProgId("uspPluginWrapper.DataPlugin.NI.2"),
  Guid("05566334-16A0-465F-9055-9DAB9E3504A9"), ] 
  public class RootFactory : ni_dataplugin.IRootFactory
  {    
    /// <summary>
    /// Creates a new root.
    /// </summary>
    public ni_dataplugin.IRoot Get()
    {
      // Every call gives an independent root, so each host request gets its own state.
      return new Root();
    }
  }
}
