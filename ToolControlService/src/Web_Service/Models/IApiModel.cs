using System.Collections.Generic;
using ToolControlSystem;

namespace ToolControlService.Web_Service.Models
{
    /// <summary>
    /// A JSON API resource made of an id, an attributes object and a relationships object.
    /// </summary>
    public interface IApiModel
    {
        //ID of the model
        string Id { get; }

        //Attributes of the model
        dynamic Attributes { get; set; }

        //Relationships of the model
        dynamic Relationships { get; set; }

        //Definitions for the dynamic properties this model contains.
        List<IDynamicPropertyDefinition_Name> GetRelationshipDefinitions_Name();

        //Relationships in a dictionary format (Use this instead of the 'Relationships' property)
        IDictionary<string, dynamic> RelationshipDictionary { get; }

        //Attributes in a dictionary format (Use this instead of the 'Attributes' property)
        IDictionary<string, dynamic> AttributeDictionary { get; }

        //List of exceptions that occurred while the model was being loaded / created.
        List<ToolControlException> Exceptions { get; }
    }
}
