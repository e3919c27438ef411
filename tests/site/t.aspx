<%@ Page Language="C#" %>
<%@ Import Namespace="MercatorIshopNs" %>
<script runat="server">
    // The tests' page: t.aspx?job=JOB&a=ARGUMENT answers what the library answers for that job
    string Job(string a)
    {
        switch (Request["job"])
        {
            case "lock": return MercatorIshop._Lock(a);
            case "unlock": return MercatorIshop._Unlock();
            case "islocked": return MercatorIshop._IsLocked().ToString();
            case "status": return MercatorIshop._Status();
            case "reset": return MercatorIshop._Reset();
            case "page": return MercatorIshop.ShowPage();
            case "additem": return MercatorIshop.AddItem();
            case "eval": return MercatorIshop._EvalString(a);
            case "docmd": return MercatorIshop._DoCmd(a);
            case "login":
                MercatorIshop.StructLoginUser login = MercatorIshop.LoginUser(Request["nom"], a);
                return login.isOk ? "isOk" : login.lastError_E;
        }
        return "unknown job";
    }
</script>
<% Response.Write(Job(Request["a"])); %>
