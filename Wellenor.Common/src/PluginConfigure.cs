/*
 * Marks a plugin property or method with how it should be configured: a ConfigType, a display
 * name, and optionally a file filter, a property it depends on with the value that enables it, or
 * the name of a method that supplies choices. Constructors set everything, and only DisplayName
 * and EnumMethod have setters, so they can also be given as named attribute arguments.
 */
using System;

namespace Wellenor.Common
{
	/// <summary>
	/// Each member is a distinct power of two, so kinds can be combined. For example, File|Hide =
	/// 0x4000|0x10 = 0x4010.
	/// </summary>
	public enum ConfigType
	{
		Context = 0x01,
		FileDialog = 0x02,
		FolderDialog = 0x04,
		Dependancy = 0x08,
		Hide = 0x10,
		Empty = 0x20,
		Method = 0x40,
		ExternalEnum = 0x80,
		Analyzer = 0x100,
		ContextFile = 0x200,
		ContextInput = 0x400,
		ContextKey = 0x800,
		Directory = 0x1000,
		EditableList = 0x2000,
		File = 0x4000,
		FolderBrowse = 0x8000,
		FreeformTextbox = 0x10000,
		Generic = 0x20000,
		Input = 0x40000,
		Integer = 0x80000,
		List = 0x100000,
		Metadata = 0x200000,
		Numeric = 0x400000,
		PropertyContextTextbox = 0x800000,
		String = 0x1000000,
		StringList = 0x2000000,
		TextBox = 0x4000000,
		Time = 0x8000000
	}

	/// <summary>
	/// At most one per member, and it is inherited by overriding members.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
	public class PluginConfigure : Attribute
	{
		private ConfigType _configType;
		private string _fileFilter;
		private string _dependantProperty;
		private object _enableWhen;
		private string _displayName;
		private string _enumMethod;

		public string EnumMethod
		{
			get
			{
				return _enumMethod;
			}
			set
			{
				_enumMethod = value;
			}
		}
		public string DisplayName
		{
			get
			{
				return _displayName;
			}
			set
			{
				_displayName = value;
			}
		}
		public object EnableWhen
		{
			get
			{
				return _enableWhen;
			}
		}
		public string DependantProperty
		{
			get
			{
				return _dependantProperty;
			}
		}
		public string FileFilter
		{
			get
			{
				return _fileFilter;
			}
		}
		public ConfigType ConfigType
		{
			get
			{
				return _configType;
			}
		}
		/// <summary>
		/// Builds a new instance on every access, with an empty display name and ConfigType.Empty,
		/// so callers never share one mutable object.
		/// </summary>
		public static PluginConfigure Empty
		{
			get
			{
				return new PluginConfigure(string.Empty, ConfigType.Empty);
			}
		}

		/// <summary>
		/// Leaves ConfigType at 0, which matches no named ConfigType member.
		/// </summary>
		public PluginConfigure(string DisplayName)
		{
			this.DisplayName = DisplayName;
		}
		public PluginConfigure(ConfigType ConfigType) : this(string.Empty, ConfigType) { }

		public PluginConfigure(string DisplayName, ConfigType ConfigType)
		{
			this.DisplayName = DisplayName;
			_configType = ConfigType;
		}
		/// <summary>
		/// A ConfigType followed by a string means a file filter. Adding a bool selects the
		/// dependency constructor below instead.
		/// </summary>
		public PluginConfigure(ConfigType ConfigType, string FileFilter) : this(string.Empty, ConfigType, FileFilter) { }
		public PluginConfigure(string DisplayName, ConfigType ConfigType, string FileFilter)
		{
			this.DisplayName = DisplayName;
			_configType = ConfigType;
			_fileFilter = FileFilter;
		}
		/// <summary>
		/// The bool EnableWhen is boxed into the object field, so EnableWhen reads back as a boxed
		/// bool.
		/// </summary>
		public PluginConfigure(ConfigType ConfigType, string DependantProperty, bool EnableWhen) : this(string.Empty, ConfigType, DependantProperty, EnableWhen) { }
		public PluginConfigure(string DisplayName, ConfigType ConfigType, string DependantProperty, object EnableWhen)
		{
			this.DisplayName = DisplayName;
			_configType = ConfigType;
			_dependantProperty = DependantProperty;
			_enableWhen = EnableWhen;
		}

		/// <summary>
		/// The (name, string, ConfigType) parameter order is what separates this enum-method form
		/// from the (name, ConfigType, filter) constructor.
		/// </summary>
		public PluginConfigure(string DisplayName, string EnumMethod, ConfigType ConfigType)
		{
			this.DisplayName = DisplayName;
			_configType = ConfigType;
			_enumMethod = EnumMethod;
		}
	}
}
