<%@ Page Language="C#" %>
<% string role = Request.QueryString["role"] ?? "Manager"; %>
user: <%= User.Identity.Name %>
principal: <%= User.GetType().FullName %>
IsInRole(<%= role %>): <%= User.IsInRole(role) %>
