/*
 * Maps a temporary badge to an API model of type "temporarybadges", keyed by the owning employee's
 * id, and maps client changes back onto a badge. Reads go through the public constructor and the
 * definitions' getters. Alterations arrive through the JSON constructor, after which
 * CreateNewUpdateObject supplies an empty WcfTemporaryBadge for the setters to fill. The two
 * condition overrides give the base class the condition locations for attribute and relationship
 * setting.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using ToolControlSystem;
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;

// Data Collection Update(s)
// Creation of all new classes

namespace ToolControlService.Web_Service.Models
{
	public class ApiTemporaryBadge : AbstractApiModel<WcfTemporaryBadge>
	{
		public const string typeName = "temporarybadges";

		public ApiTemporaryBadge(WcfTemporaryBadge badge) : base(badge, AttributeDefinitions, RelationshipDefinitions)
		{
			this.Type = typeName;
			// The id is the employee id as text, for example EmployeeId 42 gives Id "42".
			this.Id = badge.EmployeeId.ToString();
		}

		// This constructor is used for alterations to badges
		[JsonConstructor]
		protected ApiTemporaryBadge()
		{
		}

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
			this.UpdateObject = new WcfTemporaryBadge();
		}

		protected override ConditionLocations AttributeErrorCondition => ConditionLocations.ApiTemporaryBadge_SetAttribute;

		protected override ConditionLocations RelationshipErrorCondition => ConditionLocations.ApiTemporaryBadge_SetRelationship;

		[JsonIgnore]
		public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>
		{
			new DynamicPropertyDefinition
			{
				Name = "badge",
				ValueGetter = item => item.Badge,
				ValueSetter = x => x.Item1.Badge = (string)x.Item2,
				ClassType = "string",
				Optional = false,
				Description = "badge identification raw (unformatted) data"
			},

			// Added to allow editing/extending a temporary badge
			new DynamicPropertyDefinition
			{
				Name = "endtime",
				ValueGetter = item => item.EndTime,
				ValueSetter = x => x.Item1.EndTime = (System.DateTime)x.Item2,
				ClassType = "datetime",
				Optional = false,
				Description = "date and time in UTC after which the temporary badge is no longer valid"
			}
		};
		[JsonIgnore]
		public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>
		{
			new DynamicPropertyDefinition
			{
				Name = "employee",
				ValueGetter = item => item.EmployeeId,
				ValueSetter = x => x.Item1.EmployeeId = (int)x.Item2.data.id,
				TypeName = "employees",
				ClassType = "employees",
				ReadAndPostOnly = true,
				Optional = false,
				Description = "employee associated to this temporary badge"
			}
		};

		public static string GetDocumentation()
		{
			return FormatDocumentation(
				"The ApiTemporaryBadge class defines raw (unformatted) identification data for a badge with a time restriction (expiration date).",
				AttributeDefinitions,
				RelationshipDefinitions);
		}

	}
}
