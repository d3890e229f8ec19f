<%@ Control Language="C#" %>
<asp:GridView ID="GridView1" runat="server" DataKeyNames="ItemID" AllowPaging="true">
    <Columns>
        <asp:TemplateField><ItemTemplate><img src='<%# Eval("PictureURL") %>' alt="" /></ItemTemplate></asp:TemplateField>
        <asp:BoundField DataField="ItemID" />
        <asp:BoundField DataField="Sender" />
        <asp:BoundField DataField="Title" HtmlEncode="false" />
        <asp:BoundField DataField="DateAdded" />
        <asp:TemplateField />
        <asp:ButtonField CommandName="DeleteItem" Text="Delete" />
    </Columns>
</asp:GridView>
