/*
 * Wraps a MasterMaintenanceWithRelationshipInfo as an API model typed "mastermaintenances", taking
 * its id from the inner MasterMaintenance rather than from the wrapper. Eight optional integer
 * attributes expose the overdue and warning limits, one of each for days, maintenance cycles, uses
 * and issues. Three relationships link it to its master tool and its maintenance type. The third
 * links to its tool maintenances, but only when the wrapper reports that some exist. The
 * constructor, the overrides and GetDocumentation share these static definition lists.
 */
using System.Collections.Generic;
using ToolControlDatabase.DataObjects;

namespace ToolControlService.Web_Service.Models
{
    ///<summary>
    ///The <c>ApiMasterMaintenance</c> class associates a Maintenance Type with a Master Tool and defines the warning and
    ///overdue limits to apply to all tool instances associated with the Master Tool.
    ///</summary>
    public class ApiMasterMaintenance : AbstractApiModel<MasterMaintenanceWithRelationshipInfo>
    {
        public const string typeName = "mastermaintenances";

        public ApiMasterMaintenance(MasterMaintenanceWithRelationshipInfo maint)
         : base(maint, AttributeDefinitions, RelationshipDefinitions)
        {
            Type = typeName;
            // The id is read through maint.MasterMaintenance, so a wrapper whose MasterMaintenance
            // is null throws here.
            Id = maint.MasterMaintenance.Id.ToString();
        }

        protected override List<DynamicPropertyDefinition> GetAttributeDefinitions()
        {
            return AttributeDefinitions;
        }

        protected override List<DynamicPropertyDefinition> GetRelationshipDefinitions()
        {
            return RelationshipDefinitions;
        }
        /// <summary>
        /// Uses the same static lists that instances are built with, so the documented fields match
        /// the serialized ones.
        /// </summary>
        public static string GetDocumentation()
        {
            return FormatDocumentation("The ApiMasterMaintenance class associates a Maintenance Type with a Master Tool and defines the warning and overdue limits to apply to all tool instances associated with the Master Tool.", AttributeDefinitions, RelationshipDefinitions);
        }

        /// <summary>
        /// Every getter here reads through item.MasterMaintenance. The wrapper itself contributes
        /// only HasMaintenances, which the relationships below use.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public static List<DynamicPropertyDefinition> AttributeDefinitions = new List<DynamicPropertyDefinition>()
        {
            new DynamicPropertyDefinition() {
                // Each overdue limit has a warning counterpart of the same kind further down, such
                // as warningdays for overduedays. All eight are marked Optional, unlike the master
                // tool and maintenance type relationships.
                Name = "overduedays",
                ValueGetter = item => item.MasterMaintenance.OverdueDays,
                ClassType = "int",
                Optional = true,
                Description = "default number of days between a tool's last maintenance and the maintenance due date"
            },
            new DynamicPropertyDefinition() {
                Name = "overduemaintcycles",
                ValueGetter = item => item.MasterMaintenance.OverdueMaintCycles,
                ClassType = "int",
                Optional = true,
                Description = "number of maintenances allowed before additional action is required; for example, a blade is only allowed to be resharpened 12 times before needing to be scrapped"
            },
            new DynamicPropertyDefinition() {
                Name = "overdueuses",
                ValueGetter = item => item.MasterMaintenance.OverdueUses,
                ClassType = "int",
                Optional = true,
                Description = "number of times the tool can be used before requiring maintenance; multiple uses could occur during a single issue"
            },
            new DynamicPropertyDefinition() {
                Name = "overdueissues",
                ValueGetter = item => item.MasterMaintenance.OverdueIssues,
                ClassType = "int",
                Optional = true,
                Description = "number of times a tool can be issued before requiring maintenance"
            },
            new DynamicPropertyDefinition() {
                Name = "warningdays",
                ValueGetter = item => item.MasterMaintenance.WarningDays,
                ClassType = "int",
                Optional = true,
                Description = "number of days before the tool maintenance due date that a warning will be reported"
            },
            new DynamicPropertyDefinition() {
                Name = "warningmaintcycles",
                ValueGetter = item => item.MasterMaintenance.WarningMaintCycles,
                ClassType = "int",
                Optional = true,
                Description = "number of cycles before the tool maintenance cycle limit that a warning will be reported"
            },
            new DynamicPropertyDefinition() {
                Name = "warninguses",
                ValueGetter = item => item.MasterMaintenance.WarningUses,
                ClassType = "int",
                Optional = true,
                Description = "number of uses before the tool maintenance uses limit that a warning will be reported"
            },
            new DynamicPropertyDefinition() {
                Name = "warningissues",
                ValueGetter = item => item.MasterMaintenance.WarningIssues,
                ClassType = "int",
                Optional = true,
                Description = "number of times the tool can be issued before reaching the tool maintenance issue limit that a warning will be reported"
            }
        };

        /// <summary>
        /// The relationships hold ids, not nested objects. Mastertool and maintenancetype return
        /// MasterToolId and MaintenanceTypeId. Toolmaintenances returns this maintenance's own Id
        /// only when HasMaintenances is true and null otherwise, so with Id 7 and no maintenances
        /// the value is null rather than 7. Its TypeName is a literal string instead of another
        /// model's typeName.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public static List<DynamicPropertyDefinition> RelationshipDefinitions = new List<DynamicPropertyDefinition>()
        {
            new DynamicPropertyDefinition() {
                // This entry and maintenancetype are not Optional, while toolmaintenances is; its
                // getter is the only one in this list that can yield null.
                Name = "mastertool",
                ValueGetter = item => item.MasterMaintenance.MasterToolId,
                TypeName = ApiMasterTool.typeName,
                ClassType = ApiMasterTool.typeName,
                Optional = false,
                Description = "master tool associated with this master maintenance"
            },
            new DynamicPropertyDefinition() {
                Name = "maintenancetype",
                ValueGetter = item => item.MasterMaintenance.MaintenanceTypeId,
                TypeName = ApiMaintenanceType.typeName,
                ClassType = ApiMaintenanceType.typeName,
                Optional = false,
                Description = "maintenance type associated with this master maintenance"
            },
            new DynamicPropertyDefinition() {
                Name = "toolmaintenances",
                ValueGetter = item => item.HasMaintenances ? item.MasterMaintenance.Id : (int?)null,
                TypeName = "toolmaintenancesformastermaintance",
                ClassType = "toolmaintenancesformastermaintance",
                Optional = true,
                Description = "all tool maintenances associated with this master maintenance."
            }
        };
    }
}
