/*
 * Handles the payment service's notification request. It validates the query string through
 * Md5Pay, echoes the return code and status, and on return code 0 maps the status to a new
 * YX_OrderForm state for the order whose id came back in Mch_vno.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace tenpay_med_aspx
{
    public class paynotify : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlForm Form1;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Only the first GET is processed; a postback does nothing.
            if (!IsPostBack)
            {
                string retstr = "";

                Md5Pay ma_vpay = new Md5Pay();

                //校验签名

                if (!ma_vpay.GetPayValueFromUrl(Request.QueryString, ref retstr))
                {
                    // Validation failure ends the request with no output and no update.
                    return;
                }

                Response.Write("retcode:" + ma_vpay.Retcode + "<br/>");

                if (ma_vpay.Retcode == 0)
                {
                    Response.Write("status:" + ma_vpay.Status + "<br/>");
                    // Mch_vno carries the YX_ID set by the payment page, so it must parse as an
                    // int.
                    int orderid = Convert.ToInt32(ma_vpay.Mch_vno);
                    //区分当前交易状态
                    switch (int.Parse(ma_vpay.Status))
                    {
                        // Status maps to order state as 3 to 2, 4 to 3, 5 to 5 and 6 to 6; any
                        // other status leaves the order unchanged, and int.Parse throws if Status
                        // is not numeric.
                        case 3:
                            Exsql.Executesql("update YX_OrderForm set YX_OrderStart=2 where yx_id='" + orderid + "'");
                            break;
                        case 4:
                            Exsql.Executesql("update YX_OrderForm set YX_OrderStart=3 where yx_id='" + orderid + "'");
                            break;
                        case 5:
                            Exsql.Executesql("update YX_OrderForm set YX_OrderStart=5 where yx_id='" + orderid + "'");
                            break;
                        case 6:
                            Exsql.Executesql("update YX_OrderForm set YX_OrderStart=6 where yx_id='" + orderid + "'");
                            break;
                        default:
                            break;
                    }
                }
            }
        }
        protected override void OnInit(EventArgs e)
        {
            //
            // CODEGEN: 该调用是 ASP.NET Web 窗体设计器所必需的。
            //
            InitializeComponent();
            base.OnInit(e);
        }

        #region Web Form 设计器生成的代码
        private void InitializeComponent()
        {

        }
        #endregion
        private DrabeTra.YX_sql Exsql = new DrabeTra.YX_sql();
    }
}
