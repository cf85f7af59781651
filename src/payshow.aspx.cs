/*
 * Shows the payer a one-line result after returning from the payment service, and marks the order
 * as state 2 when the signed query string reports return code 0 and status 3.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace tenpay_med_aspx
{
    public class payshow : System.Web.UI.Page
    {
        protected System.Web.UI.HtmlControls.HtmlForm Form1;

        protected void Page_Load(object sender, EventArgs e)
        {
            // Reused for the message; whatever GetPayValueFromUrl leaves in it is always
            // overwritten before display.
            string retstr = "";

            Md5Pay ma_vpay = new Md5Pay();

            //校验签名
            if(ma_vpay.GetPayValueFromUrl(Request.QueryString,ref retstr))
            {
                if (ma_vpay.Retcode == 0)
                {
                    int orderid = Convert.ToInt32(ma_vpay.Mch_vno);
                    //区分当前交易状态
                    if(int.Parse(ma_vpay.Status)==3)
                    {
                        
                        // Status 3 gives the same state 2 as the notification page's case 3, so
                        // whichever request arrives second rewrites the same value.
                        retstr = "支付成功";
                        //修改数据库交易状态
                        Exsql.Executesql("update YX_OrderForm set YX_OrderStart=2 where yx_id='" + orderid + "'");
                    }
                    else
                    {
                        //当status不为3时为错误操作
                        retstr = "异常错误";
                    }

                }
                else
                {
                    //当Retcode不为0时交易支付错误
                    retstr = "支付失败";
                }
            }
            else
            {//认证签名失败
                retstr = "认证签名失败";
            }

            // Every branch above sets one of four fixed messages.
            Response.Write(retstr);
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
