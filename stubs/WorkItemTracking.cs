// A plain stand-in for the host (the server that loads the plug-ins): only what the subscribers call.
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.TeamFoundation.Server;

namespace Microsoft.TeamFoundation.WorkItemTracking.Server
{
    public enum ChangeTypes
    {
        New,
        Change
    }

    public class IntegerField
    {
        public string ReferenceName { get; set; }

        public int NewValue { get; set; }
    }

    public class CoreFieldsType
    {
        public IntegerField[] IntegerFields { get; set; }
    }

    /// <summary>
    /// The event of one work item's creation or change.
    /// </summary>
    public class WorkItemChangedEvent
    {
        public ChangeTypes ChangeType { get; set; }

        public CoreFieldsType CoreFields { get; set; }

        public string PortfolioProject { get; set; }

        public string WorkItemTitle { get; set; }

        public string DisplayUrl { get; set; }
    }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    public class Field
    {
        public string ReferenceName { get; set; }

        public object Value { get; set; }
    }

    /// <summary>
    /// A work item's fields, by reference name.
    /// </summary>
    public class FieldCollection : KeyedCollection<string, Field>
    {
        protected override string GetKeyForItem(Field item)
        {
            return item.ReferenceName;
        }
    }

    public class WorkItemType
    {
        public string Name { get; set; }
    }

    public class WorkItem
    {
        public int Id { get; set; }

        public WorkItemType Type { get; set; }

        public FieldCollection Fields { get; set; } = new FieldCollection();
    }

    /// <summary>
    /// The work items of a server.
    /// </summary>
    public class WorkItemStore
    {
        private readonly StandInServer server;

        public WorkItemStore(StandInServer server)
        {
            this.server = server;
        }

        public WorkItem GetWorkItem(int id)
        {
            return server.WorkItems.First(workItem => workItem.Id == id);
        }
    }
}
