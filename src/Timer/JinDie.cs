using System.Collections.Generic;

namespace Jallevex.ExtendPort.Data.Timer
{
        /// <summary>
    /// 返回字段封装类
    /// </summary>
    public class ResultMsg<T>
    {
        /// <summary>
        /// Generic reply wrapper: state and message are plain strings, data holds the typed
        /// payload.
        /// </summary>
        public string state { get; set; }
        public string message { get; set; }
        public T data { get; set; }
    }
    /// <summary>
    /// 商品结构
    /// </summary>
    public class GoodsList
    {
        //商品集合
        public List<GoodsModel> glist { get; set; }
    }
    /// <summary>
    /// 推送的商品结构
    /// </summary>
    public class GoodsModel
    {
        //商品ID
        public string gid { get; set; }
        //商品代码
        public string jzcode { get; set; }
        //商品名称
        public string gname { get; set; }
        //商品规格型号
        public string skutitle { get; set; }
        //商品品牌
        public string brand { get; set; }
        //商品计量单位
        public string salesunit { get; set; }
        //商品价格
        public string salefee { get; set; }
        //税率
        public string taxrate { get; set; }
        //含税单价
        public string taxprice { get; set; }
        //税收类别
        public string taxtype { get; set; }
        //税收编码
        public string taxcode { get; set; }
    }
    /// <summary>
    /// 订单结构类
    /// </summary>
    public class OrderList
    {
        //订单集合
        public List<OrderModel> orderlist { get; set; }
    }
    /// <summary>
    /// 详细订单
    /// </summary>
    public class OrderModel
    {
        //订单编号
        public string ordercode { get; set; }
        //子订单编号
        public string childordercode { get; set; }
        //二级订单id
        public string childorderid { get; set; }
        //客户名
        public string ename { get; set; }
        //客户个人名称
        public string egname { get; set; }
        //账户登录名称
        public string loginname { get; set; }
        //账户联系电话
        public string mobile { get; set; }
        //子订单中商品金额汇总
        public string totalfee { get; set; }
        //子订单退款应用审核状态
        public string refundstate { get; set; }
        //子订单退款预计退款总金额
        public string refundfee { get; set; }
        //商品集合
        public List<OrderGoodsModel> goodsList { get; set; }
    }
    /// <summary>
    /// 订单商品明细结构
    /// </summary>
    public class OrderGoodsModel
    {
        //商品代码
        public string jzcode { get; set; }
        //商品名称
        public string gname { get; set; }
        //商品规格型号
        public string skutitle { get; set; }
        //商品品牌
        public string brand { get; set; }
        //商品计量单位
        public string salesunit { get; set; }
        //商品价格单价
        public string salefee { get; set; }
        //税率
        public string taxrate { get; set; }
        //含税单价
        public string taxprice { get; set; }
        //商品数量
        public string salenum { get; set; }
        //预计退款数量
        public string refundnum { get; set; }
        //商品预计退款总金额
        public string refundfee { get; set; }
        //商品传送费
        public string freight { get; set; }
        //商品预计退款传送总费用
        public string refundfreight { get; set; }
    }
}
