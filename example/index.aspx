<%@ Page Language="C#" %>
<%= MercatorIshopNs.MercatorIshop.ShowPage() %>
