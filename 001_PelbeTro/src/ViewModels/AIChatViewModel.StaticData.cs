/*
 * Supplies the fixed data and small helpers that the AI chat view model draws on. It maps a
 * category name to a pool of ranking-topic ideas and keeps a catalog of chat commands. It also
 * holds the prompt rule that shapes video titles, and a regex that pulls name/value pairs out of a
 * single message. An uploaded spreadsheet is wrapped together with its parsed workbook and
 * transform, and can produce a fallback title without the AI. Every instance shares one HTTP
 * client, a one-slot gate for AI requests and the time of the last request, and the
 * membership-status reply is read from JSON into a small typed object.
 */
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView.Painting;
using Newtonsoft.Json;
using DorriTro.DataAgent.Models;
using PelbeTro.Core;
using PelbeTro.Models;
using PelbeTro.Pages;
using PelbeTro.Services;
using PelbeTro.Service.Audio;
using PelbeTro.Service.LocalData;
using SkiaSharp;
using QRCoder;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Process = System.Diagnostics.Process;

namespace PelbeTro.ViewModels
{
    public partial class AIChatViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns the local topic ideas for a category label by matching the label exactly and
        /// ordinally against the fixed keys. There is no trimming and no case folding, so " 游戏"
        /// with a leading space finds nothing. An unknown label or null falls through to the
        /// discard arm and yields an empty list rather than throwing, so callers must handle a
        /// count of zero. Most pools hold twenty entries, while "两性情感" holds twenty-two. Some
        /// entries appear in more than one pool; for example, the concert ticket-sales topic is in
        /// both "娱乐" and "音乐". Code that merges pools should therefore remove duplicates if it
        /// needs them unique.
        /// </summary>
        private List<string> GetLocalTopicPoolByCategory(string category)
        {
            // Each arm builds a new list on every call, so a caller may shuffle, remove from or
            // append to the result without changing what the next call returns. The cost is that
            // every call allocates again.
            return category switch
            {
                "时政" => new List<string>
                {
                    "近期时政会议相关关键词搜索量排行",
                    "近期政策发布相关话题阅读量排行",
                    "近期民生政策相关讨论量排行",
                    "近期地方治理相关热词热度排行",
                    "近期公共服务相关投诉量排行",
                    "近期城市政务号内容播放量排行",
                    "近期就业政策相关搜索量排行",
                    "近期养老政策相关关注量排行",
                    "近期住房政策相关讨论量排行",
                    "近期医疗保障政策相关搜索量排行",
                    "近期教育政策相关话题热度排行",
                    "近期环保治理相关关键词搜索量排行",
                    "近期交通治理相关舆情讨论量排行",
                    "近期政务公告相关转发量排行",
                    "近期社会保障相关咨询量排行",
                    "近期基层治理相关话题阅读量排行",
                    "近期普法宣传相关视频播放量排行",
                    "近期反诈宣传相关话题讨论量排行",
                    "近期乡村振兴相关关键词搜索量排行",
                    "近期区域发展相关讨论量排行"
                },

                "国际时政" => new List<string>
                {
                    "近期国际峰会相关关键词搜索量排行",
                    "近期联合国议题相关讨论量排行",
                    "近期国际关系热点国家搜索量排行",
                    "近期地缘政治事件阅读量排行",
                    "近期国际能源政策话题讨论量排行",
                    "近期全球通胀议题关键词搜索量排行",
                    "近期国际贸易摩擦话题热度排行",
                    "近期跨国供应链事件讨论量排行",
                    "近期国际金融组织声明阅读量排行",
                    "近期区域安全议题搜索量排行",
                    "近期外交声明相关视频播放量排行",
                    "近期国际制裁话题讨论量排行",
                    "近期海上安全议题搜索量排行",
                    "近期国际人道主义话题阅读量排行",
                    "近期全球公共卫生合作议题讨论量排行",
                    "近期国际选举热点国家搜索量排行",
                    "近期国际难民议题讨论量排行",
                    "近期国际气候谈判话题阅读量排行",
                    "近期国际法相关热词搜索量排行",
                    "近期跨国科技竞争话题讨论量排行"
                },

                "军事" => new List<string>
                {
                    "近期国防知识关键词搜索量排行",
                    "近期军事科普视频播放量排行",
                    "近期军史话题讨论量排行",
                    "近期军工科技内容阅读量排行",
                    "近期国际安全议题热度排行",
                    "近期海军装备相关搜索量排行",
                    "近期空军装备相关讨论量排行",
                    "近期陆军装备相关视频播放量排行",
                    "近期无人装备话题搜索量排行",
                    "近期军事演训相关新闻讨论量排行",
                    "近期军事博主内容播放量排行",
                    "近期军事纪录片播放量排行",
                    "近期国防教育活动参与人数排行",
                    "近期军迷社区发帖量排行",
                    "近期军工企业相关新闻热度排行",
                    "近期兵器知识词条搜索量排行",
                    "近期战役史内容阅读量排行",
                    "近期国防科技关键词搜索量排行",
                    "近期边海空防务话题讨论量排行",
                    "近期军事书籍销量排行"
                },

                "娱乐" => new List<string>
                {
                    "近期影视剧相关话题播放量排行",
                    "近期综艺节目相关讨论量排行",
                    "近期明星词条搜索量排行",
                    "近期院线电影城市票房排行",
                    "近期娱乐短视频点赞量排行",
                    "近期演员相关热搜上榜次数排行",
                    "近期音乐作品播放量排行",
                    "近期演唱会城市售票量排行",
                    "近期娱乐话题评论量排行",
                    "近期明星采访内容阅读量排行",
                    "近期CP话题讨论量排行",
                    "近期电视剧角色热度值排行",
                    "近期娱乐八卦关键词搜索量排行",
                    "近期艺人商业代言讨论量排行",
                    "近期电影预告片播放量排行",
                    "近期综艺名场面二创播放量排行",
                    "近期娱乐事件微博转发量排行",
                    "近期艺人粉丝增长量排行",
                    "近期热点剧集完播率相关搜索量排行",
                    "近期娱乐榜单话题互动量排行"
                },

                "游戏" => new List<string>
                {
                    "近期热门手游下载量排行",
                    "近期新游预约人数排行",
                    "近期游戏直播观看量排行",
                    "近期电竞赛事讨论量排行",
                    "近期游戏更新公告阅读量排行",
                    "近期游戏角色热度搜索量排行",
                    "近期游戏主播视频播放量排行",
                    "近期游戏攻略内容收藏量排行",
                    "近期游戏赛事短视频点赞量排行",
                    "近期端游在线峰值相关搜索量排行",
                    "近期MOBA游戏讨论量排行",
                    "近期射击游戏话题热度排行",
                    "近期开放世界游戏播放量排行",
                    "近期卡牌游戏下载量排行",
                    "近期女性向游戏讨论量排行",
                    "近期游戏联动活动参与人数排行",
                    "近期游戏皮肤销量排行",
                    "近期游戏社区发帖量排行",
                    "近期游戏BUG关键词搜索量排行",
                    "近期独立游戏关注人数排行"
                },

                "体育" => new List<string>
                {
                    "近期体育赛事话题讨论量排行",
                    "近期球队词条搜索量排行",
                    "近期运动员视频播放量排行",
                    "近期马拉松报名人数排行",
                    "近期健身项目参与人数排行",
                    "近期足球比赛观看量排行",
                    "近期篮球赛事讨论量排行",
                    "近期羽毛球相关搜索量排行",
                    "近期乒乓球话题热度排行",
                    "近期网球赛事视频播放量排行",
                    "近期游泳赛事关注量排行",
                    "近期体育解说视频播放量排行",
                    "近期赛事集锦点赞量排行",
                    "近期城市体育活动参与人数排行",
                    "近期体育品牌讨论量排行",
                    "近期减脂训练话题收藏量排行",
                    "近期徒步骑行相关参与人数排行",
                    "近期体育场馆客流人数排行",
                    "近期运动康复关键词搜索量排行",
                    "近期校园体育活动讨论量排行"
                },

                "科技" => new List<string>
                {
                    "近期AI应用下载量排行",
                    "近期科技新品搜索量排行",
                    "近期数码评测视频播放量排行",
                    "近期开源项目关注人数排行",
                    "近期科技公司舆情讨论量排行",
                    "近期大模型关键词搜索量排行",
                    "近期智能硬件销量排行",
                    "近期手机新品讨论量排行",
                    "近期芯片技术话题阅读量排行",
                    "近期机器人相关视频播放量排行",
                    "近期自动驾驶相关新闻讨论量排行",
                    "近期编程工具下载量排行",
                    "近期AI绘图话题热度排行",
                    "近期云计算关键词搜索量排行",
                    "近期网络安全事件讨论量排行",
                    "近期可穿戴设备销量排行",
                    "近期PC硬件评测播放量排行",
                    "近期科技展会话题讨论量排行",
                    "近期智能家居产品销量排行",
                    "近期科技创业项目关注量排行"
                },

                "生活" => new List<string>
                {
                    "近期生活方式话题收藏量排行",
                    "近期家居改造内容播放量排行",
                    "近期美食探店打卡人数排行",
                    "近期通勤方式话题讨论量排行",
                    "近期收纳技巧内容点赞量排行",
                    "近期厨房好物销量排行",
                    "近期租房改造话题阅读量排行",
                    "近期断舍离内容收藏量排行",
                    "近期护肤日常话题播放量排行",
                    "近期穿搭内容点赞量排行",
                    "近期宠物日常视频播放量排行",
                    "近期家电选购关键词搜索量排行",
                    "近期家庭理财话题讨论量排行",
                    "近期生活技巧内容转发量排行",
                    "近期家庭烹饪内容收藏量排行",
                    "近期周末生活提案阅读量排行",
                    "近期打工人通勤话题热度排行",
                    "近期居家运动参与人数排行",
                    "近期生活服务App下载量排行",
                    "近期本地生活消费热词搜索量排行"
                },

                "教育" => new List<string>
                {
                    "近期高校专业搜索量排行",
                    "近期考研院校关注人数排行",
                    "近期公考岗位报名人数排行",
                    "近期职业课程报名人数排行",
                    "近期学习方法内容播放量排行",
                    "近期英语学习关键词搜索量排行",
                    "近期留学申请话题讨论量排行",
                    "近期中小学教育政策搜索量排行",
                    "近期志愿填报话题阅读量排行",
                    "近期教师资格考试报名关注量排行",
                    "近期编程课程报名人数排行",
                    "近期AI学习课程搜索量排行",
                    "近期学习打卡话题参与人数排行",
                    "近期教育博主内容播放量排行",
                    "近期学科竞赛关注人数排行",
                    "近期考证话题讨论量排行",
                    "近期在线教育平台下载量排行",
                    "近期阅读学习内容收藏量排行",
                    "近期校园热点事件讨论量排行",
                    "近期实习就业课程关注量排行"
                },

                "财经" => new List<string>
                {
                    "近期宏观经济关键词搜索量排行",
                    "近期行业赛道讨论量排行",
                    "近期上市公司舆情热度排行",
                    "近期消费品牌销量排行",
                    "近期理财内容阅读量排行",
                    "近期基金关键词搜索量排行",
                    "近期黄金相关话题讨论量排行",
                    "近期债券市场话题阅读量排行",
                    "近期新能源赛道讨论量排行",
                    "近期半导体产业关注量排行",
                    "近期电商大促成交额排行",
                    "近期餐饮消费订单量排行",
                    "近期汽车消费销量排行",
                    "近期家电消费销量排行",
                    "近期城市消费热度值排行",
                    "近期就业薪资关键词搜索量排行",
                    "近期创业项目关注人数排行",
                    "近期财经博主内容播放量排行",
                    "近期国际财经事件讨论量排行",
                    "近期中小企业政策关注量排行"
                },

                "旅游" => new List<string>
                {
                    "近期旅游城市游客人数排行",
                    "近期景区门票销量排行",
                    "近期酒店预订量排行",
                    "近期出境游目的地搜索量排行",
                    "近期周边游话题讨论量排行",
                    "近期网红景点打卡人数排行",
                    "近期城市夜游话题热度排行",
                    "近期亲子游目的地搜索量排行",
                    "近期自驾游路线收藏量排行",
                    "近期露营地预订量排行",
                    "近期博物馆客流人数排行",
                    "近期古镇景区关注量排行",
                    "近期海滨旅游城市搜索量排行",
                    "近期雪场旅游相关订单量排行",
                    "近期节假日热门城市机票预订量排行",
                    "近期旅游攻略内容播放量排行",
                    "近期民宿预订量排行",
                    "近期温泉度假话题讨论量排行",
                    "近期主题乐园客流人数排行",
                    "近期入境游城市关注量排行"
                },

                "历史" => new List<string>
                {
                    "近期历史人物词条搜索量排行",
                    "近期历史事件内容播放量排行",
                    "近期博物馆城市客流排行",
                    "近期历史纪录片播放量排行",
                    "近期国风历史话题讨论量排行",
                    "近期朝代知识关键词搜索量排行",
                    "近期历史地理相关内容阅读量排行",
                    "近期考古发现相关新闻讨论量排行",
                    "近期古代战争话题搜索量排行",
                    "近期文物修复内容播放量排行",
                    "近期历史冷知识内容点赞量排行",
                    "近期历史类书籍销量排行",
                    "近期历史讲解博主关注量排行",
                    "近期历史影视改编讨论量排行",
                    "近期传统文化话题阅读量排行",
                    "近期名人故居景点客流排行",
                    "近期古籍话题搜索量排行",
                    "近期历史课堂内容播放量排行",
                    "近期近代史话题讨论量排行",
                    "近期历史地图内容收藏量排行"
                },

                "两性情感" => new List<string>
                {
                    "近期亲密关系话题讨论量排行",
                    "近期婚恋观关键词搜索量排行",
                    "近期情感博主内容播放量排行",
                    "近期分手复合话题阅读量排行",
                    "近期伴侣沟通内容收藏量排行",
                    "近期恋爱边界感话题讨论量排行",
                    "近期婚姻经营内容播放量排行",
                    "近期相亲话题搜索量排行",
                    "近期异地恋话题讨论量排行",
                    "近期择偶标准关键词搜索量排行",
                    "近期情侣冲突调解内容收藏量排行",
                    "近期婚前沟通话题阅读量排行",
                    "近期亲密关系心理内容播放量排行",
                    "近期约会技巧内容点赞量排行",
                    "近期情绪价值话题讨论量排行",
                    "近期家庭分工话题阅读量排行",
                    "近期亲密关系书籍销量排行",
                    "近期恋爱测试参与人数排行",
                    "近期失恋疗愈内容播放量排行",
                    "近期长期关系维系话题讨论量排行",
                    "最新怎么追到男神的方法手段排行",
                    "最新怎么追到女神的方法手段排行"
                },

                "心理" => new List<string>
                {
                    "近期情绪管理关键词搜索量排行",
                    "近期心理健康内容播放量排行",
                    "近期焦虑减压话题讨论量排行",
                    "近期睡眠问题搜索量排行",
                    "近期心理测评参与人数排行",
                    "近期抑郁识别相关搜索量排行",
                    "近期压力管理内容收藏量排行",
                    "近期自我成长话题阅读量排行",
                    "近期心理咨询关键词搜索量排行",
                    "近期社交恐惧话题讨论量排行",
                    "近期拖延症相关内容播放量排行",
                    "近期情绪日记话题参与人数排行",
                    "近期自我接纳内容点赞量排行",
                    "近期边界感心理话题阅读量排行",
                    "近期创伤修复相关搜索量排行",
                    "近期冥想练习参与人数排行",
                    "近期心理科普博主播放量排行",
                    "近期亲子心理内容阅读量排行",
                    "近期职场心理压力话题讨论量排行",
                    "近期心理书籍销量排行"
                },

                "网络热梗" => new List<string>
                {
                    "近期网络热梗词条搜索量排行",
                    "近期梗文化短视频播放量排行",
                    "近期流行语讨论量排行",
                    "近期表情包梗传播量排行",
                    "近期二创热梗点赞量排行",
                    "近期平台新梗上榜次数排行",
                    "近期谐音梗话题讨论量排行",
                    "近期弹幕热词出现频次排行",
                    "近期热梗改编视频播放量排行",
                    "近期梗图下载量排行",
                    "近期直播间热梗评论量排行",
                    "近期跨平台热梗搜索量排行",
                    "近期热梗音乐二创播放量排行",
                    "近期网络迷因内容互动量排行",
                    "近期热梗衍生话题阅读量排行",
                    "近期社交平台热词热度值排行",
                    "近期热梗挑战赛参与人数排行",
                    "近期经典老梗复兴讨论量排行",
                    "近期热梗周边商品销量排行",
                    "近期校园热梗讨论量排行"
                },

                "二次元" => new List<string>
                {
                    "近期新番动漫播放量排行",
                    "近期二次元角色搜索量排行",
                    "近期漫展门票销量排行",
                    "近期Cosplay活动参与人数排行",
                    "近期同人作品投稿量排行",
                    "近期ACG社区发帖量排行",
                    "近期动漫周边销量排行",
                    "近期手办销量排行",
                    "近期声优话题讨论量排行",
                    "近期国漫话题热度值排行",
                    "近期漫画平台阅读量排行",
                    "近期二次元二创视频播放量排行",
                    "近期虚拟主播直播观看量排行",
                    "近期动漫壁纸下载量排行",
                    "近期动画电影票房排行",
                    "近期二次元CP话题讨论量排行",
                    "近期番剧剪辑点赞量排行",
                    "近期漫展城市客流人数排行",
                    "近期动漫原画设定集销量排行",
                    "近期二次元资讯阅读量排行"
                },
                "音乐" => new List<string>
                {
                    "近期新歌播放量排行",
                    "近期歌手词条搜索量排行",
                    "近期演唱会城市售票量排行",
                    "近期音乐节门票销量排行",
                    "近期MV播放量排行",
                    "近期短视频BGM使用量排行",
                    "近期音乐平台收藏量排行",
                    "近期单曲下载量排行",
                    "近期翻唱视频播放量排行",
                    "近期Live现场片段点赞量排行",
                    "近期音乐榜单评论量排行",
                    "近期热门歌词搜索量排行",
                    "近期乐评内容阅读量排行",
                    "近期独立音乐人关注人数排行",
                    "近期说唱话题讨论量排行",
                    "近期OST播放量排行",
                    "近期电音活动参与人数排行",
                    "近期器乐教学视频播放量排行",
                    "近期音乐播客收听量排行",
                    "近期音乐周边商品销量排行"
                },

                "影视" => new List<string>
                {
                    "近期热播剧播放量排行",
                    "近期院线电影票房排行",
                    "近期影视角色搜索量排行",
                    "近期影视预告片播放量排行",
                    "近期剧评内容阅读量排行",
                    "近期影视剪辑视频播放量排行",
                    "近期平台追剧人数排行",
                    "近期导演相关话题讨论量排行",
                    "近期演员演技话题讨论量排行",
                    "近期纪录片播放量排行",
                    "近期悬疑剧话题讨论量排行",
                    "近期古装剧播放量排行",
                    "近期短剧完播量排行",
                    "近期院线排片场次排行",
                    "近期影视资讯转发量排行",
                    "近期海外剧搜索量排行",
                    "近期影视二创混剪点赞量排行",
                    "近期影视IP周边销量排行",
                    "近期电影路演参与人数排行",
                    "近期影视OST播放量排行"
                },

                "购物" => new List<string>
                {
                    "近期电商品类成交额排行",
                    "近期热门商品销量排行",
                    "近期品牌商品搜索量排行",
                    "近期购物节订单量排行",
                    "近期直播带货观看量排行",
                    "近期直播间成交件数排行",
                    "近期优惠券领取量排行",
                    "近期新品首发销量排行",
                    "近期美妆品类销量排行",
                    "近期数码产品销量排行",
                    "近期家电品类销量排行",
                    "近期服饰鞋包销量排行",
                    "近期母婴用品销量排行",
                    "近期食品饮料销量排行",
                    "近期本地团购订单量排行",
                    "近期跨境电商订单量排行",
                    "近期消费者评价数量排行",
                    "近期比价关键词搜索量排行",
                    "近期复购人数排行",
                    "近期退换货相关搜索量排行"
                },

                _ => new List<string>()
            };
        }

        /// <summary>
        /// Raises change notification for WPF bindings. The null-conditional invoke reads the
        /// handler once and skips the call when nothing is subscribed, so there is no
        /// null-reference failure before the view attaches. The name is passed through unchecked,
        /// so a misspelled name makes bound controls miss the update without any error.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // 命令注册表：命令格式 / 中文按钮标题 / 确认横幅文案
        private static readonly (string Command, string Title, string Display)[] CommandCatalog =
        {
            (CardCommandPrefix, "生成卡片", "生成滚动卡片"),
            (ChartCommandPrefix, "生成榜单", "生成数据榜单"),
            (YearLineCommandPrefix, "跨年线形图", "生成跨年线形图"),
            (YearPieCommandPrefix, "跨年饼图", "生成跨年饼图"),
        };
        // 短视频标题规范：约束 AI 按“抖音爆款”取标题手法生成标题，避免平铺直叙
        private static readonly string VideoTitleRule =
            "   - MainTitle: 视频标题，必须为 10-16 个字（按中文字符计，不含标点）。" +
            "必须采用抖音爆款短视频的取标题手法，一眼抓住人眼球，具体要求：\n" +
            "     · 制造悬念/好奇缺口：用「竟然」「没想到」「原来」「真相是」等词勾住点击欲\n" +
            "     · 制造反差与冲突：用「第一」「垫底」「反超」「断层」「暴涨」「暴跌」等强对比词\n" +
            "     · 直给最炸的结果：把榜单里最反常识、最意外的信息直接摆进标题\n" +
            "     · 带情绪与口语感：像真人说话，可用「杀疯了」「太离谱」「破防」「炸了」等网络化表达\n" +
            "     · 可用数字强化冲击力（如「3倍」「第一」），但标题总字数仍须控制在 10-16 字\n" +
            "     · 严禁平铺直叙的陈述式标题（例如「XX行业数据排行」「XX情况统计」这类），必须是能上热门的爆款写法\n" +
            "     · 标题中不要出现引号、书名号等多余符号，也不要输出任何解释文字";

        // 单条消息里的多数据格式解析正则：兼容“数据名：美国 ， 数据值：34000000”
        // （数据名/数据值换行或空格分隔）以及“数据名：美国，数据值：34000000  类别：国家”等写法
        private static readonly Regex MultiLineNameValueRegex = new Regex(
            @"数据名\s*[:：]\s*(?<name>[^\r\n]+?)\s*(?:[,，\r\n]+|\s)+数据值\s*[:：]\s*(?<value>[^\r\n,，]+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Groups one uploaded file's display name with its parsed workbook and data transform. All
        /// three values are set only in the constructor and exposed read-only, so an instance
        /// cannot be changed after it is created. To change the workbook or transform, build a new
        /// instance.
        /// </summary>
        private sealed class UploadedLocalFile
        {
            /// <summary>
            /// Stores the arguments as given, without validation. A null file name is still handled
            /// later, because the title builder falls back when the name yields nothing usable.
            /// </summary>
            public UploadedLocalFile(string fileName, ParsedWorkbook workbook, DataTransform transform)
            {
                FileName = fileName;
                Workbook = workbook;
                Transform = transform;
            }

            /// <summary>
            /// Only the name part is used for titles; any directory part is stripped before use, so
            /// a full path and a bare name produce the same title.
            /// </summary>
            public string FileName { get; }
            public ParsedWorkbook Workbook { get; }
            public DataTransform Transform { get; }

            /// <summary>
            /// 本地兜底标题：剔除扩展名 + 全部空白后取前 16 字；
            /// 过短时拼“XXX数据盘点”包装，统一对齐 10-16 字爆款短视频标题规范。
            /// </summary>
            public string BuildLocalTitle()
            {
                // Removes any directory and only the last extension, so "2024.榜单.xlsx" becomes
                // "2024.榜单". For a null name the result is null, which the coalescing on the next
                // line handles.
                string baseName = Path.GetFileNameWithoutExtension(FileName);
                // In .NET, \s matches Unicode whitespace, so full-width ideographic spaces are
                // removed as well as ASCII spaces, tabs and line breaks. This means "热门 手游 排行"
                // becomes "热门手游排行".
                baseName = Regex.Replace(baseName ?? string.Empty, @"\s+", string.Empty);
                // A name made only of whitespace is empty after the replace, so this check catches
                // both the null case and the blank-name case.
                if (string.IsNullOrWhiteSpace(baseName))
                {
                    // With this default the wrapped title becomes "没想到！本地数据数据盘点", which is 12
                    // characters. The doubled "数据" comes from the default name itself ending in
                    // "数据".
                    baseName = "本地数据";
                }

                // 文件名本身即为爆款化的话题（10 字以上）：保留文件名不动，
                // 生硬拼接“XX数据盘点”后缀会导致字符串语义不通，反而丢掉自然的话题标题。
                var candidate = baseName.Length >= 10 ? baseName : $"没想到！{baseName}数据盘点";
                // A range slice keeps the first VideoTitleMaxChars code units. A wrapped short
                // name that goes past the cap therefore loses the end of the "数据盘点" suffix, and a
                // long file name is simply cut at the cap.
                return candidate.Length <= VideoTitleMaxChars ? candidate : candidate[..VideoTitleMaxChars];
            }
        }

        /// <summary>
        /// A single static client is reused by every instance, so connections are pooled instead of
        /// opened per request. The 15-second timeout applies to every request sent through it, and
        /// a request that runs longer surfaces as a cancellation exception. HttpClient refuses
        /// changes to Timeout once it has started sending requests, so the value has to stay in
        /// this initializer.
        /// </summary>
        private static readonly HttpClient _apiHttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };
        /// <summary>
        /// A semaphore with an initial and maximum count of one admits a single holder at a time
        /// across all instances, because it is static. Every successful wait must be matched by
        /// exactly one Release. A missed release blocks all later AI requests, and an extra release
        /// throws because the maximum count is one.
        /// </summary>
        private static readonly SemaphoreSlim _aiRequestSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Shared by all instances. MinValue means that no request time has been recorded yet, so
        /// the gap from it to the current time is larger than any realistic spacing interval. This
        /// field is a plain static, not an atomic value, so reading and writing it should stay
        /// inside the section guarded by the semaphore above.
        /// </summary>
        private static DateTime _lastAiRequestTime = DateTime.MinValue;

        /// <summary>
        /// Newtonsoft.Json fills this object, and the JsonProperty names map the camelCase keys of
        /// the reply onto these properties. A key missing from the reply leaves its default in
        /// place: false for the flags and an empty string for the texts. A key sent with an
        /// explicit JSON null still sets the string property to null, so readers should not assume
        /// the strings are non-null.
        /// </summary>
        private sealed class MembershipStatusResponse
        {
            /// <summary>
            /// IsVip and IsExpired are read separately and nothing here reconciles them. A reply
            /// can say both true at once, and the consumer has to decide which one takes priority.
            /// </summary>
            [JsonProperty("isVip")]
            public bool IsVip { get; set; }
            [JsonProperty("isExpired")]
            public bool IsExpired { get; set; }
            /// <summary>
            /// The server message text is stored under the C# name Message, while the JSON key it
            /// comes from is "msg".
            /// </summary>
            [JsonProperty("msg")]
            public string Message { get; set; } = string.Empty;
            /// <summary>
            /// Both time fields are kept as raw strings and are not parsed here. Whatever format
            /// the server sends reaches the caller unchanged, and any date parsing and its failure
            /// handling happen where the value is used.
            /// </summary>
            [JsonProperty("expireTime")]
            public string ExpireTime { get; set; } = string.Empty;
            [JsonProperty("endTime")]
            public string EndTime { get; set; } = string.Empty;
        }

    }
}
