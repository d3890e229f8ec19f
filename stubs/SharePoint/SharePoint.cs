// Stand-in for the SharePoint 2007 host (Microsoft.SharePoint), which no machine here has: only what the web part calls.
// One site with one web, kept in memory and shared by every request; the current user is the request's user.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public enum SPListTemplateType { GenericList }

    public enum SPFieldType { User }

    public static class SPSecurity
    {
        // No identity switch: the code runs as it is.
        public static void RunWithElevatedPrivileges(Action code) => code();
    }

    public class SPContext
    {
        public static SPContext Current { get; } = new SPContext();
        public SPSite Site { get; } = new SPSite(Guid.NewGuid());
        public SPWeb Web => Site.OpenWeb();
    }

    public class SPSite : IDisposable
    {
        static readonly SPWeb web = new SPWeb();
        public SPSite(Guid id) { ID = id; }
        public Guid ID { get; }
        public SPWeb OpenWeb() => web;
        public SPWeb OpenWeb(Guid id) => id == web.ID ? web : throw new ArgumentException("No web " + id);
        public void Dispose() { }
    }

    public class SPWeb : IDisposable
    {
        public Guid ID { get; } = Guid.NewGuid();
        public SPListCollection Lists { get; } = new SPListCollection();
        public SPUserCollection SiteUsers { get; } = new SPUserCollection();
        public bool AllowUnsafeUpdates { get; set; }
        public SPUser CurrentUser => SiteUsers.Ensure(HttpContext.Current.User.Identity.Name);
        public void Dispose() { }
    }

    public class SPUser
    {
        internal int ID { get; set; }
        public string Name { get; set; }
        public string LoginName { get; set; }
    }

    public class SPUserCollection : List<SPUser>
    {
        public SPUser GetByID(int id) => this.First(u => u.ID == id);

        // A user is known by an ID from the first time it is seen.
        internal SPUser Ensure(string login)
        {
            SPUser user = this.FirstOrDefault(u => u.LoginName == login);
            if (user == null)
                Add(user = new SPUser { ID = Count + 1, Name = login, LoginName = login });
            return user;
        }
    }

    public class SPListCollection
    {
        readonly Dictionary<string, SPList> lists = new Dictionary<string, SPList>();
        public SPList this[string name] => lists[name];
        /// <summary>
        /// Ignores the description and template type and returns nothing, unlike SharePoint, whose
        /// Add returns the new list's Guid.
        /// </summary>
        public void Add(string name, string description, SPListTemplateType type) => lists.Add(name, new SPList());
    }

    public class SPList
    {
        internal readonly List<SPListItem> rows = new List<SPListItem>();
        internal int lastId;
        public SPFieldCollection Fields { get; } = new SPFieldCollection();
        public SPView DefaultView { get; } = new SPView();
        public SPListItemCollection Items => new SPListItemCollection(this, rows);
        public int ItemCount => rows.Count;
        public SPListItem GetItemById(int id) => rows.First(i => i.ID == id);

        // Applies the query's OrderBy, whose Ascending is TRUE or FALSE.
        public SPListItemCollection GetItems(SPQuery query)
        {
            XElement field = XElement.Parse(query.Query).Element("FieldRef");
            string name = (string)field.Attribute("Name");
            bool ascending = bool.Parse((string)field.Attribute("Ascending"));
            return new SPListItemCollection(this, ascending ? rows.OrderBy(i => i[name]) : rows.OrderByDescending(i => i[name]));
        }
    }

    public class SPListItemCollection : List<SPListItem>
    {
        readonly SPList list;
        internal SPListItemCollection(SPList list, IEnumerable<SPListItem> items) : base(items) { this.list = list; }
        public SPListItem Add() => new SPListItem(list);
        public void DeleteItemById(int id) => list.rows.Remove(list.GetItemById(id));
        public void Delete(int index) => list.rows.Remove(this[index]);
    }

    public class SPListItem
    {
        readonly SPList list;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal SPListItem(SPList list) { this.list = list; }
        public int ID => values.ContainsKey("ID") ? (int)values["ID"] : 0;

        public object this[string name]
        {
            get { object value; return values.TryGetValue(list.Fields.InternalName(name), out value) ? value : null; }
            set { values[list.Fields.InternalName(name)] = value; }
        }

        // A new item gets its ID, its Created time and its author ("ID;#login").
        public void Update()
        {
            if (ID != 0)
                return;
            SPUser author = SPContext.Current.Web.CurrentUser;
            values["ID"] = ++list.lastId;
            values["Created"] = DateTime.Now;
            values["Created By"] = author.ID + ";#" + author.LoginName;
            list.rows.Add(this);
        }
    }

    public class SPFieldCollection
    {
        readonly List<SPField> fields = new List<SPField> { new SPField("Title") };
        public SPField this[string name] => fields.First(f => f.InternalName == name || f.Title == name);

        /// <summary>
        /// Drops the type and required flag and returns the name unchanged as the internal name,
        /// whereas SharePoint returns an internal name that can be an encoded form differing from
        /// the display name.
        /// </summary>
        public string Add(string name, SPFieldType type, bool required)
        {
            fields.Add(new SPField(name));
            return name;
        }

        // A field is found by its display title, else the name is the internal one.
        internal string InternalName(string name) => fields.FirstOrDefault(f => f.Title == name)?.InternalName ?? name;
    }

    public class SPField
    {
        internal SPField(string name) { InternalName = Title = name; }
        internal string InternalName { get; }
        public string Title { get; set; }
        /// <summary>
        /// Does nothing in this stub, unlike SharePoint, where Update saves the field's changes,
        /// such as a new Title.
        /// </summary>
        public void Update() { }
    }

    public class SPView
    {
        public SPViewFieldCollection ViewFields { get; } = new SPViewFieldCollection();
        /// <summary>
        /// Does nothing in this stub, unlike SharePoint, where Update saves changes to the view,
        /// such as added view fields.
        /// </summary>
        public void Update() { }
    }

    public class SPViewFieldCollection : List<SPField> { }

    public class SPQuery
    {
        public string Query { get; set; }
    }
}
