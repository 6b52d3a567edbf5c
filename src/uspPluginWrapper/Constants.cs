/*
 * Key strings that Root passes to the store's property and relation lookups, plus the XML element
 * name that SetParameter reads.
 */
namespace uspPluginWrapper
{
  static class Constants
  {
    public const string pluginname = "pluginname";

    public const string name = "name";
    public const string description = "description";
    public const string title = "title";
    public const string author = "author";
    public const string datetime = "datetime";

    /// <summary>
    /// The value is unit_string, not the field's name.
    /// </summary>
    public const string unit = "unit_string";
    public const string minimum = "minimum";
    public const string maximum = "maximum";

    public const string channelgroups = "channelgroups";
    public const string channels = "channels";
  }
}
