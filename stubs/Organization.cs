// A stand-in for the CRM platform: its organization service, reduced to what the plug-ins call,
// keeping records in memory by logical name and id.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Stubs
{
    public class Organization : IOrganizationService, IOrganizationServiceFactory
    {
        private readonly Dictionary<string, Dictionary<Guid, Entity>> tables = new Dictionary<string, Dictionary<Guid, Entity>>();
        private Guid userId;

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            this.userId = userId ?? Guid.Empty;
            return this;
        }

        public Guid Create(Entity entity)
        {
            // A known id overwrites the stored row here, whereas the platform refuses a record
            // whose id already exists.
            Guid id = entity.Id != Guid.Empty ? entity.Id : Guid.NewGuid();
            Entity record = new Entity(entity.LogicalName, id);
            foreach (KeyValuePair<string, object> attribute in entity.Attributes)
            {
                record[attribute.Key] = attribute.Value;
            }
            record[entity.LogicalName + "id"] = id;
            if (!tables.ContainsKey(entity.LogicalName))
            {
                tables[entity.LogicalName] = new Dictionary<Guid, Entity>();
            }
            tables[entity.LogicalName][id] = record;
            return id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Copy(Find(entityName, id), columnSet);
        }

        public void Update(Entity entity)
        {
            Entity record = Find(entity.LogicalName, entity.Id);
            foreach (KeyValuePair<string, object> attribute in entity.Attributes)
            {
                record[attribute.Key] = attribute.Value;
            }
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            // Only a QueryExpression whose top-level conditions all use Equal or NotNull is
            // handled; the platform also takes FetchExpression, nested filters, links and other
            // operators, which fail here.
            QueryExpression expression = (QueryExpression)query;
            EntityCollection result = new EntityCollection { EntityName = expression.EntityName };
            if (tables.ContainsKey(expression.EntityName))
            {
                foreach (Entity record in tables[expression.EntityName].Values)
                {
                    if (expression.Criteria.Conditions.All(condition => Matches(record, condition)))
                    {
                        result.Entities.Add(Copy(record, expression.ColumnSet));
                    }
                }
            }
            return result;
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            // Only WhoAmI is answered; every other request throws NotSupportedException, unlike
            // the platform, which executes them.
            if (!(request is WhoAmIRequest))
            {
                throw new NotSupportedException(request.RequestName);
            }
            WhoAmIResponse response = new WhoAmIResponse();
            response.Results["UserId"] = userId;
            return response;
        }

        public void Delete(string entityName, Guid id)
        {
            throw new NotSupportedException("Delete");
        }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException("Associate");
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw new NotSupportedException("Disassociate");
        }

        private Entity Find(string entityName, Guid id)
        {
            if (!tables.ContainsKey(entityName) || !tables[entityName].ContainsKey(id))
            {
                string message = string.Format("{0} With Id = {1} Does Not Exist", entityName, id);
                throw new FaultException<OrganizationServiceFault>(new OrganizationServiceFault { Message = message }, message);
            }
            return tables[entityName][id];
        }

        private static bool Matches(Entity record, ConditionExpression condition)
        {
            object value = record.Contains(condition.AttributeName) ? record[condition.AttributeName] : null;
            switch (condition.Operator)
            {
                case ConditionOperator.NotNull:
                    return value != null;
                case ConditionOperator.Equal:
                    object wanted = condition.Values[0];
                    if (wanted is Guid && value is EntityReference)
                    {
                        return ((EntityReference)value).Id == (Guid)wanted;
                    }
                    return Equals(value, wanted);
                default:
                    throw new NotSupportedException(condition.Operator.ToString());
            }
        }

        private static Entity Copy(Entity record, ColumnSet columnSet)
        {
            Entity copy = new Entity(record.LogicalName, record.Id);
            foreach (KeyValuePair<string, object> attribute in record.Attributes)
            {
                if (columnSet.AllColumns || columnSet.Columns.Contains(attribute.Key) || attribute.Key == record.LogicalName + "id")
                {
                    copy[attribute.Key] = attribute.Value;
                }
            }
            return copy;
        }
    }
}
