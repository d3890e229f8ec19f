<%@ Page Language="C#" %>
<%@ Import Namespace="System.Security.Principal" %>
<script runat="server">
    // The host's part: the signed-in user (here ?user=, else one fixed user; the form's action keeps it across postbacks)
    // and the web part's shared properties, set as SharePoint's tool pane would (here ?ListName= and so on, else small values).
    public class HostedPart : SPMessaging.WhatAreYouDoing
    {
        // Mono's WebPart.Direction getter throws NotImplementedException when the part renders.
        public override ContentDirection Direction { get { return ContentDirection.NotSet; } set { } }
    }

    string Setting(string name, string value)
    {
        return Request.QueryString[name] ?? value;
    }

    protected void Page_Init(object sender, EventArgs e)
    {
        Context.User = new GenericPrincipal(new GenericIdentity(Setting("user", @"CONTOSO\alice")), null);
        form1.Controls.Add(new HostedPart
        {
            ID = "WhatAreYouDoing",
            ListName = Setting("ListName", "SPMessaging_MessageList"),
            MaxMessages = int.Parse(Setting("MaxMessages", "5")),
            MaxCharacters = int.Parse(Setting("MaxCharacters", "40")),
            MaxMessagesPage = int.Parse(Setting("MaxMessagesPage", "2"))
        });
    }

    protected void Page_PreRender(object sender, EventArgs e)
    {
        // Mono writes the startup scripts with nothing between them: this ends the web part's before Sys.Application.initialize().
        ClientScript.RegisterStartupScript(GetType(), "end", ";", true);
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>What are you doing?</title>
    <script>
        // Plain stand-ins for the globals of SharePoint's own page script that the web part's scripts use.
        var _spBodyOnLoadFunctionNames = [], _spOriginalFormAction = null, _spEscapedFormAction = null;
        function RestoreToOriginalFormAction() { }
        window.onload = function () { _spBodyOnLoadFunctionNames.forEach(function (name) { window[name](); }); };
    </script>
</head>
<body>
    <form id="form1" runat="server"></form>
</body>
</html>
