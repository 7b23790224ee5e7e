/*
 * Exposes a tool record as an API resource of type "tools", turning tool fields into named
 * attributes and related records into relationships through two static definition lists given to
 * the base class. The public constructor fills Type and Id, then renames the "user01" and "user02"
 * attribute keys to caller-supplied labels. For updates, the overrides give the base class a blank
 * tool to write into, and AssignAttributeSpecial catches keys equal to the stored labels so
 * renamed user fields still reach User01 and User02. GetDocumentation describes the resource from
 * the same two lists.
 */
using ToolControlDatabase.DataObjects;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web;

namespace ToolControlService.Web_Service.Models
{
	public class ApiTool : AbstractApiModel<ToolWithRelationshipInfo>
	{
		/// <summary>
		/// Resource type written to Type by the public constructor.
		/// </summary>
		public const string typeName = "tools";
		/// <summary>
		/// These two names must equal the Name of the matching attribute definitions below, because
		/// the constructor looks them up in AttributeDictionary to rename them.
		/// </summary>
		public const string user01Default = "user01";
		public const string user02Default = "user02";

        /// <summary>
        /// Label the User01 value is exposed under. It is kept after construction so
        /// AssignAttributeSpecial can recognise the renamed key on input.
        /// </summary>
        [JsonIgnore]
		public string UserDefinedFieldTitle01
		{
			get;
			set;
		}

        /// <summary>
        /// Same role as UserDefinedFieldTitle01, for User02.
        /// </summary>
        [JsonIgnore]
		public string UserDefinedFieldTitle02
		{
			get;
			set;
		}

		/// <summary>
		/// A null label, or one equal to a key already present, such as another attribute name or
		/// the default name itself, leaves the entry under its default name, "user01" or "user02".
		/// </summary>
		public ApiTool( ToolWithRelationshipInfo toolPlus, string user01Label, string user02Label ) : base( toolPlus , AttributeDefinitions, RelationshipDefinitions )
		{
			// Id is the tool's numeric ID rendered as text.
			Type = typeName;
			Id = toolPlus.Tool.ID.ToString();
			UserDefinedFieldTitle01 = user01Label;
			UserDefinedFieldTitle02 = user02Label;

			// Moves the value to the label key. For example, with label "Torque" the entry
			// "user01" becomes "Torque". The ContainsKey check keeps Add from meeting a key that
			// already exists, and TryGetValue skips the move when no "user01" entry was produced.
			// The old key is removed only after the add succeeds.
			if( ( user01Label != null ) && !AttributeDictionary.ContainsKey( user01Label ) && AttributeDictionary.TryGetValue( user01Default, out object user01Value ) )
			{
				AttributeDictionary.Add( user01Label, user01Value );
				AttributeDictionary.Remove( user01Default );
			}

			// Same rename for the second field. It runs after the first, so a label already taken
			// by the first rename is treated as present.
			if( ( user02Label != null ) && !AttributeDictionary.ContainsKey( user02Label ) && AttributeDictionary.TryGetValue( user02Default, out object user02Value ) )
			{
				AttributeDictionary.Add( user02Label, user02Value );
				AttributeDictionary.Remove( user02Default );
			}
		}

		/// <summary>
		/// Used by Json.NET when deserializing. Type, Id and both labels stay unset here, so
		/// AssignAttributeSpecial matches no key until the labels are assigned.
		/// </summary>
		[JsonConstructor]
		private ApiTool()
		{
		}

		/// <summary>
		/// Returns the same static list the constructor passes to the base class, so both paths use
		/// one set of definitions.
		/// </summary>
		protected override List<DynamicPropertyDefinition> GetAttributeDefinitions()
		{
			return AttributeDefinitions;
		}

		protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions()
		{
			return RelationshipDefinitions;
		}

		protected override void CreateNewUpdateObject()
		{
			// Blank target for incoming values, built around a new WcfTool. Attribute setters and
			// AssignAttributeSpecial write into its Tool.
			UpdateObject = new ToolWithRelationshipInfo( new WcfTool( -1 ), false, false, false, null, null );
		}

		/// <summary>
		/// Identifies attribute assignment in ApiTool as the source of an error condition. The
		/// relationship property below does the same for relationships.
		/// </summary>
		protected override ConditionLocations AttributeErrorCondition
		{
			get { return ConditionLocations.ApiTool_AttributeAssignment; }
		}

		protected override ConditionLocations RelationshipErrorCondition
		{
			get { return ConditionLocations.ApiTool_RelationshipAssignment; }
		}

		/// <summary>
		/// Returns true when the key equals one of the stored labels and the value has been
		/// written, and false to leave the attribute to other handling. The first label is checked
		/// first, so if both labels are equal, only User01 is set here. The value is assigned
		/// dynamically, so its runtime type must fit the string property.
		/// </summary>
		protected override bool AssignAttributeSpecial( dynamic attribute, ToolWithRelationshipInfo assignee )
		{
			var tool = assignee.Tool;

			if ( attribute.Key.Equals( UserDefinedFieldTitle01 ) )
			{
				tool.User01 = attribute.Value;
				return true;
			}
			else if ( attribute.Key.Equals( UserDefinedFieldTitle02 ) )
			{
				tool.User02 = attribute.Value;
				return true;
			}

			return false;
		}

		/// <summary>
		/// Each entry pairs an attribute name with a getter on ToolWithRelationshipInfo and a
		/// setter that takes a pair of target and value. The setter casts the value to the
		/// ClassType shown.
		/// </summary>
		[JsonIgnore]
		public static List<DynamicPropertyDefinition> AttributeDefinitions =
		new List<DynamicPropertyDefinition>()
		{
			new DynamicPropertyDefinition()
			{
				// "deactivated" and "colortag" have a null ValueSetter, so no value can be written
				// to them through these definitions.
				Name = "deactivated",
				ValueGetter = item => item.Tool.Deactivated,
				ValueSetter = null,
				ClassType = "bool",
				Optional = false,
				Description = "TRUE if the tool instance has been/will be inactive and not available for issuing, returning, or editing; retained for historical data"
			},
			new DynamicPropertyDefinition()
			{
				Name = "colortag",
				ValueGetter = item => item.Tool.ColorTag,
				ValueSetter = null,
				ClassType = "int",
				Optional = true,
				Description = "color identifier for the tool used by the optical toolbox"
			},
			new DynamicPropertyDefinition()
			{
				Name = "customerid",
				ValueGetter = item => item.Tool.CustomerID,
				ValueSetter = x => x.Item1.Tool.CustomerID = (string) x.Item2,
				ClassType = "string",
				Optional = true,
				Description = "customer-defined unique identifier"
			},
			new DynamicPropertyDefinition()
			{
				Name = "serialnumber",
				ValueGetter = item => item.Tool.SerialNumber,
				ValueSetter = x => x.Item1.Tool.SerialNumber = (string) x.Item2,
				ClassType = "string",
				Optional = true,
				Description = "customer-defined, non-unique serial number"
			},
			new DynamicPropertyDefinition()
			{
				Name = "quantity",
				ValueGetter = item => item.Tool.Quantity,
				ValueSetter = x => x.Item1.Tool.Quantity = (decimal) x.Item2,
				ClassType = "decimal",
				Optional = false,
				Description = "current quantity/amount controlled/monitored by the Tool Control System"
			},
			new DynamicPropertyDefinition()
			{
				Name = "tag",
				ValueGetter = item => item.Tool.Tag,
				ValueSetter = x => x.Item1.Tool.Tag = (string) x.Item2,
				ClassType = "string",
				Optional = true,
				Description = "barcode, RFID tag, etc."
			},
			new DynamicPropertyDefinition()
			{
				Name = "user01",
				ValueGetter = item => item.Tool.User01,
				ValueSetter = x => x.Item1.Tool.User01 = (string) x.Item2,
				ClassType = "string",
				Optional = true,
				Description = "value for the user definable user01 field; user-defined field title will be used as the name for this variable"
			},
			new DynamicPropertyDefinition()
			{
				Name = "user02",
				ValueGetter = item => item.Tool.User02,
				ValueSetter = x => x.Item1.Tool.User02 = (string) x.Item2,
				ClassType = "string",
				Optional = true,
				Description = "value for the user definable user02 field; user-defined field title will be used as the name for this variable"
			},
		};

        /// <summary>
        /// Each getter yields the key of the related resource named by TypeName, or the Parent and
        /// Children values for the kit entries. "issuedtool", "toolstatus" and "toolmaintenances"
        /// reuse the tool's own ID when the matching flag is set, and give null otherwise. Entries
        /// with IncludeSupported false are marked as not supporting include.
        /// </summary>
        [JsonIgnore]
		public static List<DynamicPropertyDefinition> RelationshipDefinitions =
		new List<DynamicPropertyDefinition>()
		{
			new DynamicPropertyDefinition()
			{
				// "mastertool", "defaulttool", "homelocation" and "devicelocation" are the only
				// relationships with Optional set to false.
				Name = "mastertool",
				ValueGetter = item => item.Tool.MasterToolID,
				TypeName = "mastertools",
				ClassType = "mastertools",
				Optional = false,
				Description = "master tool that defines certain tool characteristics and behaviors"
			},
			new DynamicPropertyDefinition()
			{
				Name = "defaulttool",
				ValueGetter = item => item.Tool.DefaultToolID,
				TypeName = "defaulttools",
				ClassType = "defaulttools",
				Optional = false,
				Description = "default tool object that defines certain original tool information"
			},
			new DynamicPropertyDefinition()
			{
				Name = "homelocation",
				ValueGetter = item => item.Tool.HomeLocationID,
				TypeName = "locations",
				ClassType = "locations",
				Optional = false,
				Description = "home/administrative location of the tool instance"
			},
			new DynamicPropertyDefinition()
			{
				Name = "devicelocation",
				ValueGetter = item => item.Tool.DeviceLocationID,
				TypeName = "locations",
				ClassType = "locations",
				Optional = false,
				Description = "location associated with the device that contains the tool instance"
			},
			new DynamicPropertyDefinition()
			{
				Name = "pocket",
				ValueGetter = item => item.Tool.PocketID,
				TypeName = "pockets",
				ClassType = "pockets",
				Optional = true,
                IncludeSupported = false,
                Description = "pocket in a drawer of an optical toolbox that contains the tool instance"
            },
            new DynamicPropertyDefinition()
            {
				Name = "parenttool",
				ValueGetter = item => item.Parent,
				TypeName = "toolparentchild",
				ClassType = "toolparentchild",
				Optional = true,
                IncludeSupported = false,
                Description = "kit tool that contains this tool instance"
            },
			new DynamicPropertyDefinition()
			{
				Name = "issuedtool",
				ValueGetter = item => item.IsIssued ? item.Tool.ID : ( int? )null,
				TypeName = "issuedtools",
				ClassType = "issuedtools",
				Optional = true,
				Description = "issued tool information"
			},
			new DynamicPropertyDefinition()
			{
				Name = "toolstatus",
				ValueGetter = item => item.HasStatus ? item.Tool.ID : ( int? )null,
				TypeName = "toolstatuses",
				ClassType = "toolstatuses",
				Optional = true,
				Description = "tool statuses currently active for this tool instance"
			},
			new DynamicPropertyDefinition()
			{
				Name = "toolmaintenances",
				ValueGetter = item => item.HasMaintenances ? item.Tool.ID : ( int? )null,
				TypeName = "toolmaintenancesfortool",
				ClassType = "toolmaintenancesfortool",
				Optional = true,
				Description = "all tool maintenances associated with this tool instance"
			},
            new DynamicPropertyDefinition()
            {
                Name = "children",
                ValueGetter = item => item.Children,
                TypeName = "toolparentchild",
                ClassType = "toolparentchild",
                Optional = true,
                IncludeSupported = false,
                Description = "child tools contained inside this kit tool instance; only used for kit issue behaviors"
            },
        };

		/// <summary>
		/// Built from the same lists used for serialization, so the documentation follows any
		/// change to the definitions.
		/// </summary>
		public static string GetDocumentation()
		{
			return FormatDocumentation
			(
				"The ApiTool class defines the characteristics of a tool instance.",
				AttributeDefinitions,
				RelationshipDefinitions
			);
		}
	}
}
