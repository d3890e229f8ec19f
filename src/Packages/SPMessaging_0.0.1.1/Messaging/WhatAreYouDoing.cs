/*
 * A SharePoint web part for posting short status messages to a list in the current web and showing
 * them, newest first, in a paged grid inside an UpdatePanel. CreateChildControls builds the text
 * box, button and grid, then binds the grid to LoadSPData. btnUpdate_Click creates the storage
 * list on first use, removes the oldest item once the list is full, adds the new message and
 * rebinds. The grid's row handlers hide a cell on rows the current user did not post and delete a
 * row on the "DeleteItem" command. The site and storageList fields are shared state: ListExists
 * sets storageList, and most other methods need both fields set first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.Office.Server;
using Microsoft.Office.Server.UserProfiles;

namespace SPMessaging
{
    [Guid("1999302a-fe2f-47b3-8908-55b8da206605")]
    public class WhatAreYouDoing : System.Web.UI.WebControls.WebParts.WebPart
    {
        #region Member Variables
        /// <summary>
        /// Title of the storage list; btnUpdate_Click only creates a list when this is non-empty.
        /// </summary>
        private string listName = "SPMessaging_MessageList";
        /// <summary>
        /// Trim threshold: once ItemCount reaches this, one oldest item is removed before each new
        /// post.
        /// </summary>
        private int maxMessages = 1000;
        /// <summary>
        /// Passed only to the client-side character counter script; btnUpdate_Click stores the text
        /// at whatever length it arrives.
        /// </summary>
        private int maxCharacters = 140;
        /// <summary>
        /// Copied into GridView1.PageSize.
        /// </summary>
        private int maxMessagesPage = 5;
        /// <summary>
        /// Cached list; ListExists sets it and every list read or write goes through it.
        /// </summary>
        private SPList storageList;
        /// <summary>
        /// Filled from SPContext.Current.Web when first needed; its CurrentUser identifies the
        /// poster and decides who may delete.
        /// </summary>
        private SPWeb site;
        private TextBox txtWhatAreYouDoing;
        private Button btnUpdate;
        private GridView GridView1;
        #endregion

        #region Constructor
        public WhatAreYouDoing()
        {
            // Lets all properties, including the shared settings below, be included when the web
            // part is exported.
            this.ExportMode = WebPartExportMode.All;
        }
        #endregion

        #region WebPart Shared Properties

        /// <summary>
        /// Shared personalization means one value for all users, set from the web part tool pane.
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [WebDisplayName("Name of the list for messages")]
        [WebDescription("List Name")]
        [DefaultValue("SPMessaging_MessageList")]
        [Category("Storage Settings")]
        public string ListName
        {
            get
            {
                return listName;
            }
            set
            {
                listName = value;
            }
        }

        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [WebDisplayName("Maximum number of messages")]
        [WebDescription("Max number of messages")]
        [DefaultValue("1000")]
        [Category("Storage Settings")]
        public int MaxMessages
        {
            get
            {
                return maxMessages;
            }
            set
            {
                maxMessages = value;
            }
        }

        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [WebDisplayName("Maximum number of characters")]
        [WebDescription("Max number of characters")]
        [DefaultValue("140")]
        [Category("Storage Settings")]
        public int MaxCharacters
        {
            get
            {
                return maxCharacters;
            }
            set
            {
                maxCharacters = value;
            }
        }

        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(true)]
        [WebDisplayName("Maximum number of messages on page")]
        [WebDescription("Max number of messages on page")]
        [DefaultValue("5")]
        [Category("Paging Settings")]
        public int MaxMessagesPage
        {
            get
            {
                return maxMessagesPage;
            }
            set
            {
                maxMessagesPage = value;
            }
        }

        public SPList StorageList
        {
            get
            {
                return storageList;
            }
            set
            {
                storageList = value;
            }
        }

        public SPWeb Site
        {
            get
            {
                return site;
            }
            set
            {
                site = value;
            }
        }

        #endregion
        #region WebPart Overrides
        /// <summary>
        /// The child controls must exist before postback events such as the button click or grid
        /// commands are raised, so they are built here at load time; any exception from this is
        /// swallowed.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            try
            {
                base.OnLoad(e);
                this.EnsureChildControls();
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Returns null when there is no web or the list does not exist; otherwise it returns one
        /// table with a row per list item, newest first. ListExists also sets storageList, which
        /// the query below reads.
        /// </summary>
        private DataSet LoadSPData()
        {
            DataSet dsData = new DataSet();

            if (site == null)
            {
                site = SPContext.Current.Web;

            }

            if (site != null)
            {
                if (ListExists(listName))
                {
                    //Initialize the DataTable
                    DataTable dt = new DataTable();
                    dt.Columns.Add(new DataColumn("ItemID", typeof(int)));
                    dt.Columns.Add(new DataColumn("PictureURL", typeof(string)));
                    dt.Columns.Add(new DataColumn("DateAdded", typeof(string)));
                    dt.Columns.Add(new DataColumn("Title", typeof(string)));
                    dt.Columns.Add(new DataColumn("Sender", typeof(string)));

                    SPQuery query = new SPQuery();
                    // Sorts by Created, descending, so the newest message comes first in the grid.
                    query.Query = "<OrderBy><FieldRef Ascending='FALSE' Name='Created' /></OrderBy>";
                    SPListItemCollection items = storageList.GetItems(query);

                    foreach (SPListItem item in items)
                    {
                        SPUser user = GetUserFromList(item);
                        DataRow row = dt.NewRow();
                        row["ItemID"] = item["ID"];
                        // The profile lookup runs twice for a user with a picture; an empty URL or
                        // no resolvable user falls back to the packaged default image.
                        if (user != null && !String.IsNullOrEmpty(GetUserPictureUrl(user.LoginName)))
                        {
                            row["PictureURL"] = GetUserPictureUrl(user.LoginName);
                        }
                        else
                        {
                            row["PictureURL"] = "/_layouts/images/spmessaging.jpg";
                        }
                        // Created is shown as relative text, so the same item shows a different
                        // string on each bind.
                        row["DateAdded"] = ToRelativeDate(Convert.ToDateTime(item["Created"]));
                        row["Title"] = item["Message"].ToString();                        
                        if (user == null)
                            row["Sender"] = string.Empty;
                        else if (!string.IsNullOrEmpty(user.Name))
                            row["Sender"] = RemoveDomain(user.Name);
                        else
                            row["Sender"] = RemoveDomain(user.LoginName);
                        dt.Rows.Add(row);
                    }

                    // Merge copies the table into the empty DataSet, which then serves as the
                    // grid's data source.
                    dsData.Merge(dt);
                    return dsData;
                }
                else
                    return null;
            }
            else
                return null;
        }


        /// <summary>
        /// Order matters here: the user control has to be loaded before FindControl can return
        /// GridView1, and PageSize and the event handlers are set before the first DataBind.
        /// </summary>
        protected override void CreateChildControls()
        {
            System.Web.UI.HtmlControls.HtmlGenericControl jQueryScript = new System.Web.UI.HtmlControls.HtmlGenericControl("script");
            jQueryScript.Attributes["src"] = "/_layouts/jquery-1.3.2.js";
            this.Page.Header.Controls.Add(jQueryScript);  

        
            System.Web.UI.HtmlControls.HtmlGenericControl charCounterScript = new System.Web.UI.HtmlControls.HtmlGenericControl("script");
            charCounterScript.Attributes["src"] = "/_layouts/jquery.charcounter.js";
            this.Page.Header.Controls.Add(charCounterScript);            

            // Only one ScriptManager may exist per page, so one is added only when the page has
            // none.
            if (System.Web.UI.ScriptManager.GetCurrent(Page) == null)
            {
                System.Web.UI.ScriptManager scriptHandler = new System.Web.UI.ScriptManager();
                scriptHandler.ID = "scriptHandler";
                scriptHandler.EnablePartialRendering = true;
                this.Controls.Add(scriptHandler);
            }

            //Takes care of bug that causes object null reference error when paging
            EnsurePanelFix();

            UpdatePanel UpdatePanel1 = new UpdatePanel();
            UpdatePanel1.ID = "UpdatePanel1";
            // Conditional mode refreshes the panel only for postbacks from controls inside it,
            // that is the button and the grid.
            UpdatePanel1.UpdateMode = UpdatePanelUpdateMode.Conditional;

            txtWhatAreYouDoing = new TextBox();
            txtWhatAreYouDoing.Text = "";
            txtWhatAreYouDoing.Width = Unit.Percentage(100.0);

            btnUpdate = new Button();
            btnUpdate.Text = "Update";
            btnUpdate.Click += new EventHandler(btnUpdate_Click);

            UserControl messageControl = (UserControl)this.Page.LoadControl(@"/_controltemplates/MessageGrid.ascx");

            UpdatePanel1.ContentTemplateContainer.Controls.Add(txtWhatAreYouDoing);
            UpdatePanel1.ContentTemplateContainer.Controls.Add(new LiteralControl("</br><table cellpadding=\"0\" cellspacing=\"0\" style=\"width: 100%\"><tr><td> <a href=\"http://www.codeplex.com/spmessaging\">www.codeplex.com/spmessaging</a></td><td style=\"text-align:right\">"));
            UpdatePanel1.ContentTemplateContainer.Controls.Add(btnUpdate);
            UpdatePanel1.ContentTemplateContainer.Controls.Add(new LiteralControl("</td></tr></table>"));
            UpdatePanel1.ContentTemplateContainer.Controls.Add(messageControl);

            this.Controls.Add(UpdatePanel1);
            // The counter script is written after the panel so the text box's ClientID is final
            // and its element already exists when the script runs.
            this.Controls.Add(new LiteralControl("<script>$(\"#" + txtWhatAreYouDoing.ClientID + "\").charCounter(" + maxCharacters + ", {\tcontainer: \"<em></em>\",classname: \"counter\",format: \"%1\",\tpulse: false,delay: 100});</script>"));
            GridView1 = (GridView)messageControl.FindControl("GridView1");
            GridView1.AutoGenerateColumns = false;
            GridView1.GridLines = GridLines.None;
            GridView1.ShowHeader = false;
            GridView1.PageSize = maxMessagesPage;
            GridView1.RowDataBound += new GridViewRowEventHandler(GridView1_RowDataBound);
            GridView1.PageIndexChanging += new GridViewPageEventHandler(GridView1_PageIndexChanging);
            GridView1.RowCommand += new GridViewCommandEventHandler(GridView1_RowCommand);          
            // A null result from LoadSPData gives an empty grid instead of an error.
            GridView1.DataSource = LoadSPData();
            GridView1.DataBind();

            // Hidden after binding; the column's content comes from the template in
            // MessageGrid.ascx.
            GridView1.Columns[1].Visible = false;
        }

        /// <summary>
        /// Hides cell 6 on each data row the current user did not post. The row's data key is read
        /// as a list item ID, so every row costs one GetItemById call on storageList.
        /// </summary>
        void GridView1_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                if (!IsUserMessageCreator(GetUserFromList(storageList.GetItemById(Convert.ToInt32(GridView1.DataKeys[e.Row.RowIndex].Value)))))
                    e.Row.Cells[6].Visible = false;
            }
        }

        /// <summary>
        /// CommandArgument is the row index into DataKeys. The creator is checked again here, so
        /// hiding the cell in RowDataBound is not the only check.
        /// </summary>
        void GridView1_RowCommand(object sender, GridViewCommandEventArgs e)
        {
            if (e.CommandName.Equals("DeleteItem"))
            {
                int itemID = (int)GridView1.DataKeys[Convert.ToInt32(e.CommandArgument)].Value;
                // The return inside the delegate ends only the delegate, so a non-creator's
                // command ends with no deletion and no rebind.
                SPSecurity.RunWithElevatedPrivileges(delegate()
                {
                    // After a postback storageList may not be set yet; ListExists sets it when the
                    // list is found.
                    if (storageList == null)
                        ListExists(listName);
                    SPUser creator = GetUserFromList(storageList.GetItemById(itemID));
                    // IsUserMessageCreator compares against site.CurrentUser, and site was
                    // captured from the request context, so the requesting user is compared even
                    // inside the elevated block.
                    if (creator == null || !IsUserMessageCreator(creator))
                        return;
                    SPListItemCollection collection = storageList.Items;
                    collection.DeleteItemById(itemID);
                    GridView1.DataSource = LoadSPData();
                    GridView1.DataBind();
                });
            }
        }

        /// <summary>
        /// Registers the client fixup script once per page (key "UpdatePanelFixup"), and only when
        /// the page has a form. The script pushes an onload function and wraps
        /// RestoreToOriginalFormAction so that the form's _initialAction follows its action.
        /// </summary>
        private void EnsurePanelFix()
        {
            if (Page.Form != null)
            {
                // define the .NET Framework 2.0 panel onsubmit fixup
                string fixupScript = @"
            _spBodyOnLoadFunctionNames.push(""_initFormActionAjax"");
            function _initFormActionAjax()
            {
                if (_spEscapedFormAction == document.forms[0].action)
                {
                    document.forms[0]._initialAction = 
                    document.forms[0].action;
                }
            }
            var RestoreToOriginalFormActionCore = RestoreToOriginalFormAction;
            RestoreToOriginalFormAction = function()
            {
                if (_spOriginalFormAction != null)
                {
                    RestoreToOriginalFormActionCore();
                    document.forms[0]._initialAction = 
                    document.forms[0].action;
                }
            }";
                ScriptManager.RegisterStartupScript(this, typeof(WhatAreYouDoing), "UpdatePanelFixup", fixupScript, true);
            }
        }
        #endregion

        #region Helper Functions

        /// <summary>
        /// Paging needs the data again because the grid's source is not kept between postbacks.
        /// </summary>
        void GridView1_PageIndexChanging(object sender, GridViewPageEventArgs e)
        {

            GridView1.PageIndex = e.NewPageIndex;
            GridView1.DataSource = LoadSPData();
            GridView1.DataBind();
        }

        /// <summary>
        /// Opens a new SPSite and SPWeb by ID inside RunWithElevatedPrivileges so the list is
        /// created with elevated rights. It adds a generic list, gives Title the display name
        /// "Message", adds a required user field "Sender" and puts it in the default view.
        /// </summary>
        private void CreateList(string listName)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {

                using (SPSite osite = new SPSite(SPContext.Current.Site.ID))
                {

                    using (SPWeb oWeb = osite.OpenWeb(SPContext.Current.Web.ID))
                    {

                        oWeb.AllowUnsafeUpdates = true;

                        SPListCollection spListCollection = oWeb.Lists;

                        spListCollection.Add(listName, "List containing messages", SPListTemplateType.GenericList);

                        // This storageList belongs to the elevated web, which is disposed when the
                        // using block ends; the ListExists call after the block replaces it with
                        // the list from site.
                        storageList = spListCollection[listName];

                        SPFieldCollection spFieldCollection = storageList.Fields;

                        SPField FieldTitle = spFieldCollection["Title"];
                        // AddListItem and LoadSPData address the text by this display name,
                        // "Message".
                        FieldTitle.Title = "Message";
                        FieldTitle.Update();

                        string FieldSenderName = spFieldCollection.Add("Sender", SPFieldType.User, true);
                        SPField FieldSender = spFieldCollection[FieldSenderName];

                        SPView spView = storageList.DefaultView;

                        SPViewFieldCollection columnCollection = spView.ViewFields;
                        columnCollection.Add(FieldSender);

                        spView.Update();

                    }

                }
            });

            ListExists(listName);
        }


        /// <summary>
        /// Convert date to relative date
        /// </summary>
        /// <param name="dateTime">Date</param>
        /// <returns>Relative Date</returns>
        private string ToRelativeDate(DateTime dateTime)
        {

            // Picks the first bucket the elapsed time fits into and reports that TimeSpan
            // component. Examples: 90 minutes is past 60 minutes, and Hours is 1, so "about an
            // hour ago"; 45 days gives 45/30 = 1, so "about 1 months ago"; 400 days gives 400/365
            // = 1 year.
            TimeSpan elapsed = DateTime.Now.Subtract(dateTime);

            if (elapsed <= TimeSpan.FromSeconds(60))
            {
                // Seconds is the seconds component, not the total, so exactly 60 seconds elapsed
                // gives "0 seconds ago".
                return elapsed.Seconds + " seconds ago";
            }

            if (elapsed <= TimeSpan.FromMinutes(60))
            {
                return elapsed.Minutes > 1 ? "about " + elapsed.Minutes + " minutes ago" : "about a minute ago";
            }

            if (elapsed <= TimeSpan.FromHours(24))
            {
                return elapsed.Hours > 1 ? "about " + elapsed.Hours + " hours ago" : "about an hour ago";
            }

            if (elapsed <= TimeSpan.FromDays(30))
            {
                return elapsed.Days > 1 ? "about " + elapsed.Days + " days ago" : "about a day ago";
            }

            if (elapsed <= TimeSpan.FromDays(365))
            {
                // Months are counted as 30-day blocks using integer division.
                return elapsed.Days > 30 ? "about " + (elapsed.Days / 30) + " months ago" : "about a month ago";
            }

            return elapsed.Days > 365 ? "about " + (elapsed.Days / 365) + " years ago" : "about a year ago";
        }

        /// <summary>
        /// Fonction that is used to add new item.
        /// </summary>
        private void AddListItem(SPList list)
        {
            // The message is HTML-encoded first and markup is added afterward, so only the anchors
            // built below reach the stored HTML.
            SPListItem item = list.Items.Add();

            string message = HttpUtility.HtmlEncode(txtWhatAreYouDoing.Text);

            Regex linkRegex = new Regex(@"(http:\/\/([\w.]+\/?)\S*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            message = linkRegex.Replace(message, "<a href=\"$1\" target=\"_blank\">$1</a>");
            Regex mailRegex = new Regex(@"([a-zA-Z_0-9.-]+\@[a-zA-Z_0-9.-]+\.\w+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
            message = mailRegex.Replace(message, "<a href=mailto:$1>$1</a>");

            item["Message"] = message;//Requires Title Field in List.
            // The Sender user field holds the requesting user; the grid itself works out the
            // author from "Created By" through GetUserFromList.
            item["Sender"] = site.CurrentUser;

            item.Update();

        }

        /// <summary>
        /// Orders the items by Created, ascending, and deletes index 0, so one oldest message is
        /// removed per call. The list is opened from an elevated web with AllowUnsafeUpdates set.
        /// </summary>
        private void RemoveListItem(string listName)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {

                using (SPSite osite = new SPSite(SPContext.Current.Site.ID))
                {

                    using (SPWeb oWeb = osite.OpenWeb(SPContext.Current.Web.ID))
                    {
                        oWeb.AllowUnsafeUpdates = true;
                        SPList theList = oWeb.Lists[listName];

                        if (theList != null)
                        {
                            SPQuery query = new SPQuery();
                            query.Query = "<OrderBy><FieldRef Name='Created' Ascending='True' /></OrderBy>";
                            SPListItemCollection items = theList.GetItems(query);

                            items.Delete(0);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// A missing list makes the Lists indexer throw, as does a null site; both end in the catch
        /// and return false. On success storageList is replaced as a side effect.
        /// </summary>
        private bool ListExists(string listName)
        {
            try
            {

                SPList oList = site.Lists[listName];

                if (oList != null)
                {
                    storageList = oList;
                    return true;
                }


            }
            catch
            {

            }

            return false;

        }

        /// <summary>
        /// "Created By" holds text whose part before the first ';' is the numeric user ID, so for
        /// example "12;#..." gives ID 12. That ID is resolved through site.SiteUsers. Any failure,
        /// such as a missing field, no separator or an unknown ID, returns null.
        /// </summary>
        private SPUser GetUserFromList(SPListItem item)
        {
            //Get the first available user form the item
            SPUser User = null;
            try
            {
                string createdByAccess = item["Created By"].ToString();
                int separatorIndex = createdByAccess.IndexOf(';');
                int userID = int.Parse(createdByAccess.Substring(0, separatorIndex));
                User = site.SiteUsers.GetByID(userID);
            }
            catch (Exception)
            {
            }

            return User;
        }

        /// <summary>
        /// Returns an empty string when the profile service, the profile or the PictureURL property
        /// cannot be read, and LoadSPData treats that as "use the default image".
        /// </summary>
        private string GetUserPictureUrl(string accountName)
        {
            string url = "";

            try
            {
                ServerContext context = ServerContext.GetContext(SPContext.Current.Site);
                UserProfileManager profileManager = new UserProfileManager(context);

                UserProfile userProfile = profileManager.GetUserProfile(accountName);

                url = userProfile["PictureURL"].Value.ToString();
            }
            catch (Exception)
            {
                //User profile is not found, thwor away
            }

            return url;
        }

        /// <summary>
        /// Returns the context user's display name, or the login name when the display name is
        /// empty, with any domain prefix removed.
        /// </summary>
        private string GetCurrentUserName()
        {
            //Get Current username
            string cUser = string.Empty;
            SPUser user = SPContext.Current.Web.CurrentUser;

            if (!string.IsNullOrEmpty(user.Name))
            {
                cUser = RemoveDomain(user.Name);
            }
            else
            {
                cUser = RemoveDomain(user.LoginName);
            }

            return cUser;
        }

        /// <summary>
        /// Empty text is ignored. When the list is missing and ListName is non-empty, CreateList
        /// runs first.
        /// </summary>
        private void btnUpdate_Click(object sender, EventArgs e)
        {

            if (site == null)
            {
                site = SPContext.Current.Web;

            }

            if (site != null)
            {
                if (!string.IsNullOrEmpty(txtWhatAreYouDoing.Text))
                {

                    try
                    {
                        if (!ListExists(listName))
                        {
                            if (!string.IsNullOrEmpty(listName))
                                CreateList(listName);
                        }

                        // Example: with MaxMessages at 1000 and 1000 items, one oldest item is
                        // removed, leaving 999, and the add brings the count back to 1000.
                        if (storageList.ItemCount >= maxMessages)
                        {
                            RemoveListItem(listName);
                        }

                        AddListItem(storageList);
                        GridView1.DataSource = LoadSPData();
                        GridView1.DataBind();
                        // Clearing the box after the rebind keeps a refreshed panel from posting
                        // the same message again.
                        txtWhatAreYouDoing.Text = "";
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }



            }

        }

        /// <summary>
        /// Method to remove domain from NTLOGON
        /// </summary>
        /// <param name="source"></param>
        /// <returns></returns>
        private string RemoveDomain(string source)
        {
            if (source.Contains("\\"))
            {
                return System.Text.RegularExpressions.Regex.Replace(source,
                    ".*\\\\(.*)", "$1",
                    System.Text.RegularExpressions.RegexOptions.None);
            }

            return source;

        }

        private bool IsUserMessageCreator(SPUser sender)
        {
            // A null sender gives false. The login names are compared with ordinal, case-sensitive
            // string equality.
            return sender != null && site.CurrentUser.LoginName == sender.LoginName;
        }


        #endregion
    }
}
