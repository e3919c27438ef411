<%@ Page Language="C#" %>
<%= MercatorIshopNs.MercatorIshop._Status() %>
