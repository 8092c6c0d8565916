// Part of the stand-in for the company's IM server: HTTP sign-in and staff card.
using Newtonsoft.Json.Linq;

namespace ImServer
{
    public partial class Server
    {
        [Http("/interface/logincheck")]
        object LoginCheck(Req r)
        {
            var u = Store.FindUser(r["login_account"]);
            if (u == null || u.Password != r["password"]) return Err("Wrong account or password");
            StartSession(r, u);
            return new JObject
            {
                ["returncode"] = "0000", ["msg"] = "", ["imserver"] = "127.0.0.1:" + XmppPort, ["jid"] = u.Jid, ["des"] = u.Des,
                ["imupdateserver"] = r.BaseUrl + "/update/check", ["info"] = Store.StaffCard(u)
            };
        }

        [Http("/api/baseinfo/getstaffcard")]
        [Http("Api.getstaffcard")]   // Push.ServiceInterface.getStaff
        object StaffCard(Req r)
        {
            var u = Store.FindUser(r["staff"]);
            if (u == null) return Err("No such staff");
            var ret = Ok();
            ret["staff_full"] = Store.StaffCard(u);
            return ret;
        }

        [Http("ApiHR.staff_extendinfo")]
        object StaffExtendInfo(Req r)
        {
            var u = Store.FindUser(r["staff"]);
            return u == null ? Err("No such staff") : Ok(u.Extend);
        }
    }
}
