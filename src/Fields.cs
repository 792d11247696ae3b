/*
 * Holds a fixed three-level classification of technology areas (top area, second-level direction,
 * third-level indicator) and the helpers that read it, turn an enterprise's three chosen fields
 * into a numbered code, move older two-field records into the three-field layout, and rank
 * candidate paths for a free-text description. Level2 and Level3 are the only readers of Tree that
 * the other members use. Code and Mk both build codes from list positions through CnNum, so the
 * order of Top and of each dictionary's keys is part of every code. Recommend walks every path in
 * Tree, scores it with Score and Hint, and builds each result with Mk. Apply and Migrate are the
 * only members that change an Enterprise.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GqDesk
{
    /// <summary>
    /// 高新技术领域（依据 科技部 国科发火〔2016〕32号《重点领域及其技术指标》，共8大领域）。
    /// 双层级 Tree[一级][二级]=三级[] 驱动三个联动下拉框。
    /// 另含 旧数据 → Field1/Field2/Field3 的迁移映射。
    /// 含推荐打分 与 高企编码（如：一（一）1）。
    /// </summary>
    public static class Fields
    {
        /// <summary>一级：八大高新技术领域。</summary>
        public static readonly string[] Top = {
            "电子信息", "生物与新医药", "航空航天", "新材料",
            "高技术服务", "新能源与节能", "资源与环境", "先进制造与自动化"
        };

        /// <summary>双层级：一级 → 二级 → 三级。
        /// 三级数组为空表示该二级无法再细分。</summary>
        public static readonly Dictionary<string, Dictionary<string, string[]>> Tree =
            new Dictionary<string, Dictionary<string, string[]>>
        {
            // ── 一、电子信息（8）──
            ["电子信息"] = new Dictionary<string, string[]>
            {
                ["软件"] = new[] { "基础软件", "嵌入式软件", "计算机辅助设计与辅助工程管理软件",
                                    "中文及多语种处理软件", "图形和图像处理软件", "地理信息系统（GIS）软件",
                                    "电子商务软件", "电子政务软件", "企业管理软件", "物联网应用软件",
                                    "云计算与移动互联网软件", "Web服务与集成软件" },
                ["微电子技术"] = new[] { "集成电路设计技术", "集成电路产品设计技术", "集成电路封装技术",
                                        "集成电路测试技术", "集成电路芯片制造工艺技术",
                                        "集成光电子器件设计、制造与工艺技术" },
                ["计算机产品及其网络应用技术"] = new[] { "计算机及终端设计与制造技术", "计算机外围设备设计与制造技术",
                                                        "网络设备设计与制造技术", "网络应用技术" },
                ["通信技术"] = new[] { "通信网络技术", "光传输系统技术", "有线宽带接入系统技术",
                                     "移动通信系统技术", "宽带无线通信系统技术", "卫星通信系统技术",
                                     "微波通信系统技术", "物联网设备、部件及组网技术", "电信网络运营支撑管理技术",
                                     "电信网与互联网增值业务应用技术" },
                ["广播影视技术"] = new[] { "广播电视节目采编播系统技术", "广播电视业务集成与支撑系统技术",
                                          "有线传输与覆盖系统技术", "无线传输与覆盖系统技术",
                                          "广播电视监测监管、安全运行与维护系统技术", "数字电影系统技术",
                                          "数字电视终端技术", "专业视频应用服务平台技术", "音响、光盘技术" },
                ["新型电子元器件"] = new[] { "半导体发光技术", "片式和集成无源元件", "大功率半导体器件",
                                           "专用特种器件", "敏感元器件与传感器", "中高档机电组件", "平板显示器件" },
                ["信息安全技术"] = new[] { "密码技术", "认证授权技术", "系统与软件安全技术", "网络与通信安全技术",
                                         "安全保密技术", "安全测评技术", "安全管理技术", "应用安全技术" },
                ["智能交通和轨道交通技术"] = new[] { "交通控制与管理技术", "交通基础信息采集、处理技术",
                                                 "交通运输运营管理技术", "车、船载电子设备技术",
                                                 "轨道交通车辆及运行保障技术", "轨道交通运营管理与服务技术" },
            },
            // ── 二、生物与新医药（7）──
            ["生物与新医药"] = new Dictionary<string, string[]>
            {
                ["医药生物技术"] = new[] { "新型疫苗", "生物治疗技术和基因工程药物", "快速生物检测技术",
                                         "生物大分子类药物研发技术", "天然药物生物合成制备技术",
                                         "生物分离介质、试剂、装置及相关检测技术" },
                ["中药、天然药物"] = new[] { "中药资源可持续利用与生态保护技术", "创新药物研发技术",
                                           "中成药二次开发技术", "中药质控及有害物质检测技术" },
                ["化学药研发技术"] = new[] { "创新药物技术", "手性药物创制技术", "晶型药物创制技术",
                                          "国家基本药物生产技术", "国家基本药物原料药和重要中间体的技术" },
                ["药物新剂型与制剂创制技术"] = new[] { "创新制剂技术", "新型给药制剂技术",
                                                  "制剂新辅料开发及生产技术", "制药装备技术" },
                ["医疗仪器、设备与医学专用软件"] = new[] { "医学影像诊断技术", "新型治疗、急救与康复技术",
                                                       "新型电生理检测和监护技术", "医学检验技术及新设备",
                                                       "医学专用网络新型软件", "医用探测及射线计量检测技术" },
                ["轻工和化工生物技术"] = new[] { "高效工业酶制备与生物催化技术", "微生物发酵技术",
                                               "生物反应及分离技术", "天然产物有效成分的分离提取技术",
                                               "食品安全生产与评价技术", "食品安全检测技术" },
                ["农业生物技术"] = new[] { "农林植物优良新品种与优质高效安全生产技术",
                                         "畜禽水产优良新品种与健康养殖技术", "重大农林生物灾害与动物疫病防控技术",
                                         "现代农业装备与信息化技术", "农业面源和重金属污染农田综合防治与修复技术" },
            },
            // ── 三、航空航天（2）──
            ["航空航天"] = new Dictionary<string, string[]>
            {
                ["航空技术"] = new[] { "飞行器", "飞行器动力技术", "飞行器系统技术", "飞行器制造与材料技术",
                                     "空中管制技术", "民航及通用航空运行保障技术" },
                ["航天技术"] = new[] { "卫星总体技术", "运载火箭技术", "卫星平台技术", "卫星有效载荷技术",
                                     "航天测控技术", "航天电子与航天材料制造技术", "先进航天动力设计技术",
                                     "卫星应用技术" },
            },
            // ── 四、新材料（6）──
            ["新材料"] = new Dictionary<string, string[]>
            {
                ["金属材料"] = new[] { "精品钢材制备技术", "铝、铜、镁、钛合金清洁生产与深加工技术",
                                     "稀有、稀土金属精深产品制备技术", "纳米及粉末冶金新材料制备与应用技术",
                                     "金属及金属基复合新材料制备技术", "半导体新材料制备与应用技术",
                                     "电工、微电子和光电子新材料制备与应用技术",
                                     "超导、高效能电池等其它新材料制备与应用技术" },
                ["无机非金属材料"] = new[] { "结构陶瓷及陶瓷基复合材料强化增韧技术", "功能陶瓷制备技术",
                                            "功能玻璃制备技术", "节能与新能源用材料制备技术",
                                            "环保及环境友好型材料技术" },
                ["高分子材料"] = new[] { "新型功能高分子材料的制备及应用技术",
                                       "工程和特种工程塑料制备技术",
                                       "新型橡胶的合成技术及橡胶新材料制备技术",
                                       "新型纤维及复合材料制备技术", "高分子材料制备及循环再利用技术",
                                       "高分子材料的新型加工和应用技术" },
                ["生物医用材料"] = new[] { "介入治疗器具材料制备技术", "心脑血管外科用新型生物材料制备技术",
                                         "骨科内置物制备技术", "口腔材料制备技术", "组织工程用材料制备技术",
                                         "新型敷料和止血材料制备技术", "专用手术器械和材料制备技术",
                                         "其他新型医用材料及制备技术" },
                ["精细和专用化学品"] = new[] { "新型催化剂制备及应用技术", "电子化学品制备及应用技术",
                                              "超细功能材料制备及应用技术", "精细化学品制备及应用技术" },
                ["与文化艺术产业相关的新材料"] = new[] { "文化载体和介质新材料制备技术", "艺术专用新材料制备技术",
                                                    "影视场景和舞台专用新材料的加工生产技术",
                                                    "文化产品印刷新材料制备技术", "文物保护新材料制备技术" },
            },
            // ── 五、高技术服务（8）──
            ["高技术服务"] = new Dictionary<string, string[]>
            {
                ["研发与设计服务"] = new[] { "研发服务", "设计服务" },
                ["检验检测认证与标准服务"] = new[] { "检验检测认证技术", "标准化服务技术" },
                ["信息技术服务"] = new[] { "云计算服务技术", "数据服务技术", "其他信息服务技术" },
                ["高技术专业化服务"] = new string[0], // 无进一步细分
                ["知识产权与成果转化服务"] = new string[0], // 无进一步细分
                ["电子商务与现代物流技术"] = new[] { "电子商务技术", "物流与供应链管理技术" },
                ["城市管理与社会服务"] = new[] { "智慧城市服务支撑技术", "互联网教育", "健康管理", "现代体育服务支撑技术" },
                ["文化创意产业支撑技术"] = new[] { "创作、设计与制作技术", "传播与展示技术", "文化遗产发现与再利用技术",
                                              "运营与管理技术" },
            },
            // ── 六、新能源与节能（4）──
            ["新能源与节能"] = new Dictionary<string, string[]>
            {
                ["可再生清洁能源"] = new[] { "太阳能", "风能", "生物质能", "地热能、海洋能及运动能" },
                ["核能及氢能"] = new[] { "核能", "氢能" },
                ["新型高效能量转换与储存技术"] = new[] { "高性能绿色电池（组）技术", "新型动力电池（组）与储能电池技术",
                                                   "燃料电池技术", "超级电容器与热电转换技术" },
                ["高效节能技术"] = new[] { "工业节能技术", "能量回收利用技术", "蓄热式燃烧技术", "输配电系统优化技术",
                                        "高温热泵技术", "建筑节能技术", "能源系统管理、优化与控制技术", "节能监测技术" },
            },
            // ── 七、资源与环境（8）──
            ["资源与环境"] = new Dictionary<string, string[]>
            {
                ["水污染控制与水资源利用技术"] = new[] { "城镇污水处理与资源化技术", "工业废水处理与资源化技术",
                                                     "农业水污染控制技术", "流域水污染治理与富营养化综合控制技术",
                                                     "节水与非常规水资源综合利用技术", "饮用水安全保障技术" },
                ["大气污染控制技术"] = new[] { "煤燃烧污染防治技术", "机动车排放控制技术", "工业炉窑污染防治技术",
                                          "工业有害废气控制技术", "有限空间空气污染防治技术" },
                ["固体废弃物处置与综合利用技术"] = new[] { "危险固体废弃物处置技术", "工业固体废弃物综合利用技术",
                                                     "生活垃圾处置与资源化技术", "建筑垃圾处置与资源化技术",
                                                     "有机固体废物处理与资源化技术", "社会源固体废物处置与资源化技术" },
                ["物理性污染防治技术"] = new[] { "噪声、振动污染防治技术", "核与辐射安全防治技术" },
                ["环境监测及环境事故应急处理技术"] = new[] { "环境监测预警技术", "应急环境监测技术", "生态环境监测技术",
                                                      "非常规污染物监测技术" },
                ["生态环境建设与保护技术"] = new string[0], // 无进一步细分
                ["清洁生产技术"] = new[] { "重污染行业生产过程中节水、减排及资源化关键技术", "清洁生产关键技术",
                                       "环保制造关键技术" },
                ["资源勘查、高效开采与综合利用技术"] = new[] { "资源勘查开采技术",
                                                          "提高矿产资源回收利用率的采矿、选矿技术",
                                                          "伴生有价元素的分选提取技术", "低品位资源和尾矿资源综合利用技术",
                                                          "放射性资源勘查开发技术", "放射性废物处理处置技术",
                                                          "绿色矿山建设技术" },
            },
            // ── 八、先进制造与自动化（9）──
            ["先进制造与自动化"] = new Dictionary<string, string[]>
            {
                ["工业生产过程控制系统"] = new[] { "现场总线与工业以太网技术", "嵌入式系统技术", "新一代工业控制计算机技术",
                                                 "制造执行系统（MES）技术", "工业生产过程综合自动化控制系统技术" },
                ["安全生产技术"] = new[] { "矿山安全生产技术", "危险化学品安全生产技术", "其他事故防治及处置技术" },
                ["高性能、智能化仪器仪表"] = new[] { "新型传感器", "新型自动化仪器仪表", "科学分析仪器/检测仪器",
                                                   "精确制造中的测控仪器仪表", "微机电系统技术" },
                ["先进制造工艺与装备"] = new[] { "高档数控装备与数控加工技术", "机器人", "智能装备驱动控制技术",
                                            "特种加工技术", "大规模集成电路制造相关技术", "增材制造技术",
                                            "高端装备再制造技术" },
                ["新型机械"] = new[] { "机械基础件及制造技术", "通用机械装备制造技术", "极端制造与专用机械装备制造技术",
                                     "纺织及其他行业专用设备制造技术" },
                ["电力系统与设备"] = new[] { "发电与储能技术", "输电技术", "配电与用电技术", "变电技术",
                                         "系统仿真与自动化技术" },
                ["汽车及轨道车辆相关技术"] = new[] { "车用发动机及其相关技术", "汽车关键零部件技术", "节能与新能源汽车技术",
                                               "机动车及发动机先进设计、制造和测试平台技术",
                                               "轨道车辆及关键零部件技术" },
                ["高技术船舶与海洋工程装备设计制造技术"] = new[] { "高技术船舶设计制造技术", "海洋工程装备设计制造技术" },
                ["传统文化产业改造技术"] = new[] { "乐器制造技术", "印刷技术" },
            },
        };

        // ────────── 领域路径辅助 ──────────

        /// <summary>指定一级的全部二级方向。</summary>
        public static string[] Level2(string top)
        {
            // A null or unknown top gives an empty array. Otherwise the keys are copied into a
            // fresh array, so callers may change it without touching Tree. Its order is the
            // dictionary's key order, which Code and Mk turn into the bracketed number.
            if (top == null || !Tree.TryGetValue(top, out var m)) return new string[0];
            var arr = new string[m.Count];
            m.Keys.CopyTo(arr, 0);
            return arr;
        }

        /// <summary>指定 一级+二级 的全部三级指标（空=该二级无更深一级）。</summary>
        public static string[] Level3(string top, string mid)
        {
            // Either name being null or unknown gives an empty array. The array returned for a
            // found pair is the one stored in Tree, not a copy, so writing into it changes Tree
            // itself.
            if (top == null || !Tree.TryGetValue(top, out var m)) return new string[0];
            return (mid != null && m.TryGetValue(mid, out var arr)) ? arr : new string[0];
        }

        /// <summary>指定 一级+二级 是否含有更深一级指标（三层则必须选满到第三级）。</summary>
        public static bool HasLevel3(string top, string mid)
        {
            // An unknown top or mid also gives false, so false does not prove that the pair
            // exists.
            return Level3(top, mid).Length > 0;
        }

        // ────────── 高企编码 ──────────
        /// <summary>编码示例：电子信息 / 软件 / 基础软件 → 一（一）1。
        /// 首位为一级序号（中文数字）；括号内为二级序号（中文）；若有三级则末位为三级序号（阿拉伯数字）。</summary>
        public static string Code(Enterprise e)
        {
            // Trace for 电子信息 / 软件 / 基础软件: t = 0 gives "一", 软件 is key 0 so the bracket holds "一",
            // and 基础软件 is index 0 so "1" is appended, giving 一（一）1. The largest second-level
            // dictionary has nine keys and Top has eight, so both indexes stay inside CnNum's ten
            // entries.
            if (e == null) return "";
            int t = Array.IndexOf(Top, e.Field1);
            if (t < 0) return "";
            var l2 = Level2(e.Field1);
            int m2 = Array.IndexOf(l2, e.Field2);
            // A Field2 that is missing or not under Field1 still yields the top number with a dash
            // in the brackets, for example 一（—）.
            if (m2 < 0) return CnNum[t] + "（—）";
            string code = CnNum[t] + "（" + CnNum[m2] + "）";
            var l3 = Level3(e.Field1, e.Field2);
            int m3 = Array.IndexOf(l3, e.Field3);
            // A Field3 that is empty or not in the list adds no digit. For 高技术服务 / 高技术专业化服务, which
            // has no third level, the code is 五（四）.
            if (m3 >= 0) code += (m3 + 1).ToString();
            return code;
        }

        /// <summary>整条路径的文本（“电子信息 / 软件 / 基础软件”，无二级则“电子信息”）。</summary>
        public static string FullPath(Enterprise e)
        {
            if (e == null) return "";
            var s = e.Field1 ?? "";
            // Each part is checked on its own. An empty Field2 with a set Field3 therefore gives
            // two segments, such as "新材料 / X".
            if (!string.IsNullOrEmpty(e.Field2)) s += " / " + e.Field2;
            if (!string.IsNullOrEmpty(e.Field3)) s += " / " + e.Field3;
            return s;
        }

        // ────────── 旧数据 → 双层级迁移 ──────────
        /// <summary>旧数据迁移：Field2 为空且 Field3 恰好等于该一级下某个二级名时，
        /// 把 Field3 移到 Field2 并清空 Field3；否则不做改动。</summary>
        public static void Migrate(Enterprise e)
        {
            if (e == null) return;
            // The checks run in this order: filled Field2, unknown top, then empty Field3. Any one
            // of them leaves the record unchanged.
            if (!string.IsNullOrEmpty(e.Field2)) return; // 双层级已填，无需迁移
            // 该一级下无二级则无法迁移
            var twoLevels = Level2(e.Field1);
            if (twoLevels.Length == 0) return;
            if (string.IsNullOrEmpty(e.Field3)) return;
            // 精确命中某个二级名才映射
            foreach (var k in twoLevels)
            {
                // Only an exact equal string counts. A Field3 holding a third-level name such as
                // 基础软件 is left where it is. For 电子信息 with Field2 empty and Field3 软件, the result
                // is Field2 软件 and Field3 "".
                if (k == e.Field3)
                {
                    e.Field2 = e.Field3; // 原数据直接填进二级
                    // The field is set to an empty string, not null.
                    e.Field3 = "";
                    return;
                }
            }
        }

        // ────────── 智能推荐 ──────────
        /// <summary>推荐结果：一条领域路径（Top/L2/L3）与分数/编号。</summary>
        public class Pick
        {
            /// <summary>
            /// Path reads L3.Length, so L3 must not be null. Mk always passes either "" or a
            /// third-level name.
            /// </summary>
            public string Top, L2, L3;   // L3 可为 ""
            public string Code;          // 高企标准编号
            public int Score;
            /// <summary>
            /// Code is filled by Mk from the same positions that Code(Enterprise) uses, so after
            /// Apply both give the same string.
            /// </summary>
            public string Path => L3.Length > 0 ? Top + " / " + L2 + " / " + L3 : Top + " / " + L2;
        }

        /// <summary>为常见描述给出“一级/二级/三级”的额外倾向命中。</summary>
        private static readonly string[][] Hints = {
            //  关键词模式（任一子串命中即视为该方向倾向）, 一级, 二级, 三级（""=仅定到二级）
            new[] { "线缆|电缆|电线|光缆|输配电|开关柜|变压器|成套设备|电力金具", "先进制造与自动化", "电力系统与设备", "" },
            new[] { "电缆|电线|线缆|绝缘导线|配电柜|配电箱|开关柜|母线", "先进制造与自动化", "电力系统与设备", "配电与用电技术" },
            new[] { "变压器|互感器|变电", "先进制造与自动化", "电力系统与设备", "变电技术" },
            new[] { "架空线|输电线路|杆塔|导线", "先进制造与自动化", "电力系统与设备", "输电技术" },
            new[] { "塑料|注塑|改性|母粒|薄膜|管材|型材|橡胶", "新材料", "高分子材料", "" },
            new[] { "涂料|油墨|助剂|催化剂|试剂|胶粘|表面处理", "新材料", "精细和专用化学品", "" },
            new[] { "玻璃|陶瓷|耐火|水泥|石英|保温材料", "新材料", "无机非金属材料", "" },
            new[] { "锌|铝|铜|镁|钛|合金|铸造|锻压|粉末冶金|金属制品", "新材料", "金属材料", "" },
            new[] { "污水|废水|除尘|脱硫|脱硝|固废|污泥|环境监测|环保", "资源与环境", "", "" },
            new[] { "光伏|风电|生物质|储能|锂电|电池|氢能|节能", "新能源与节能", "", "" },
            new[] { "软件|系统集成|平台|小程序|信息化|大数据|云|物联网|数据服务", "电子信息", "软件", "" },
            new[] { "芯片|集成电路|半导体|元器件|传感器", "电子信息", "新型电子元器件", "" },
            new[] { "机床|数控|机器人|自动化|智能装备|模具|焊接|装配线", "先进制造与自动化", "先进制造工艺与装备", "" },
            new[] { "仪器|仪表|检测设备|测量|分析仪", "先进制造与自动化", "高性能、智能化仪器仪表", "" },
            new[] { "汽车|发动机|变速箱|零部件|轨道车辆", "先进制造与自动化", "汽车及轨道车辆相关技术", "" },
            new[] { "医药|药物|疫苗|中药|制剂|医疗器械|诊断", "生物与新医药", "", "" },
            new[] { "食品|发酵|酶|提取|添加剂", "生物与新医药", "轻工和化工生物技术", "" },
            new[] { "检测|认证|标准化|检验", "高技术服务", "检验检测认证与标准服务", "" },
            new[] { "设计|研发服务|技术服务", "高技术服务", "研发与设计服务", "" },
        };

        /// <summary>中国数字：一二三四五六七八九十（使编号更像标准）。</summary>
        private static readonly string[] CnNum = { "一", "二", "三", "四", "五", "六", "七", "八", "九", "十" };

        /// <summary>推荐算法：子串/2-gram 打分 + 二级名命中加权 + hint 倾向；
        /// 只保留不低于最高分45%的结果，最多返回 max 条。</summary>
        public static List<Pick> Recommend(string text, int max)
        {
            var list = new List<Pick>();
            // A null, empty or all-whitespace text gives an empty list. The punctuation stripped
            // below is removed from the text only, not from the names it is compared with.
            if (string.IsNullOrWhiteSpace(text)) return list;
            // 剥空白与标点
            var t = text.Replace(" ", "").Replace("\u3000", "").Replace("，", "").Replace(",", "")
                        .Replace("、", "").Replace("（", "").Replace("）", "").Replace("(", "").Replace(")", "")
                        .Replace("·", "").Replace("－", "").Replace("-", "");

            for (int ti = 0; ti < Top.Length; ti++)
            {
                var top = Top[ti];
                var tree = Tree[top];
                foreach (var kv in tree)
                {
                    var l2 = kv.Key;
                    var l3s = kv.Value;
                    if (l3s.Length == 0)
                    {
                        // A second level without third-level entries is one path, and its name is
                        // scored once, not doubled.
                        var s = Score(t, l2) + Hint(t, top, l2, "");
                        if (s > 0) list.Add(Mk(top, l2, "", s, ti));
                        continue;
                    }
                    foreach (var l3 in l3s)
                    {
                        // 二级名硬命中优先，三级其次，hint补充
                        var s = Score(t, l2) * 2 + Score(t, l3) + Hint(t, top, l2, l3);
                        // Only positive totals are kept, so a text matching nothing yields an
                        // empty list.
                        if (s > 0) list.Add(Mk(top, l2, l3, s, ti));
                    }
                }
            }

            // List.Sort is not stable, so paths with equal scores may come out in any order.
            list.Sort((a, b) => b.Score.CompareTo(a.Score));
            if (list.Count > 0)
            {
                // The threshold is truncated to an int. With a top score of 123 it is 55, so the
                // 95 above survives. Everything below 55 is removed before the count limit is
                // applied.
                var floor = (int)(list[0].Score * 0.45); // 最高分×45% 门槛
                list.RemoveAll(p => p.Score < floor);
            }
            // A max of 0 empties the list. A negative max makes RemoveRange throw when the list is
            // not empty.
            if (list.Count > max) list.RemoveRange(max, list.Count - max);
            return list;
        }

        /// <summary>一、二级 hint 倾向：关键词命中整体方向给予补偿分。</summary>
        private static int Hint(string text, string top, string l2, string l3)
        {
            var best = 0; var rank = 0;
            foreach (var h in Hints)
            {
                var pats = h[0].Split('|'); var s = 0; bool hit = false;
                // Empty patterns are skipped. The first matching pattern is enough, and the row is
                // never counted twice.
                foreach (var p in pats) { if (p.Length > 0 && text.Contains(p)) { hit = true; break; } }
                if (hit)
                {
                    // Each row is [patterns, top, second level, third level], and an empty second
                    // or third level adds nothing at that level. Every path under a matching row's
                    // top gains 25, so a hint alone can keep paths whose names share nothing with
                    // the text.
                    if (h[1] == top) s += 25;                             // 方向命中
                    if (h[2].Length > 0 && h[2] == l2) s += 35;          // 二级匹配加分
                    if (h[3].Length > 0 && h[3] == l3) s += 40;          // 三级匹配再加分
                    // rank grows for every row, matched or not, so later rows lose up to 5 points.
                    // Rows may share keywords: for 电缆 and the path 先进制造与自动化 / 电力系统与设备 / 配电与用电技术,
                    // row 0 gives 25 + 35 = 60 and row 1 gives 25 + 35 + 40 − 1 = 99, so 99 wins.
                    s -= Math.Min(rank, 5);
                    if (s > best) best = s;
                }
                rank++;
            }
            // The best single row is returned, not a sum. best starts at 0, so a matched row that
            // fits nothing (score −rank) never makes the result negative.
            return best;
        }

        private static Pick Mk(string top, string l2, string l3, int score, int topIndex)
        {
            var p = new Pick { Top = top, L2 = l2, L3 = l3, Score = score };
            // 标准编号：一级序号（二级序号），有三级则末位加三级序号
            var n = CnNum[topIndex] + "（" + CnNum[Array.IndexOf(Level2(top), l2)] + "）";
            // The third-level number is 1-based, matching Code(Enterprise).
            if (l3.Length > 0) n += (Array.IndexOf(Level3(top, l2), l3) + 1).ToString();
            p.Code = n;
            return p;
        }

        /// <summary>子串 + 2-gram 命中率打分：
        /// key 不足 2 字 → 0；text 整体包含 key → key 字数×4+12；
        /// 否则统计 key 的相邻两字在 text 中出现的比例，命中率 ≥60% 才给分（命中数×3×命中率，四舍五入）。</summary>
        private static int Score(string text, string key)
        {
            // Keys shorter than two characters have no character pairs and score 0.
            if (string.IsNullOrEmpty(key) || key.Length < 2) return 0;
            // A whole-key match scores 4 per character plus 12, for example 软件 → 20 and 基础软件 → 28.
            // This is always above what the pair count below can give for the same key.
            if (text.Contains(key)) return key.Length * 4 + 12;
            int keyNgrams = 0, hitNgrams = 0;
            for (int i = 0; i + 1 < key.Length; i++)
            {
                keyNgrams++;
                // Pairs are found anywhere in the text and in any order, and each is counted at
                // most once.
                if (text.IndexOf(key.Substring(i, 2)) >= 0) hitNgrams++;
            }
            if (keyNgrams == 0) return 0;
            double ratio = (double)hitNgrams / keyNgrams;
            if (ratio < 0.60) return 0; // 命中率不足 → 不给分
            // For 企业管理软件 against 企业管理系统, 3 of 5 pairs hit, the ratio is 0.6, and the score is
            // round(3 × 3 × 0.6) = 5. Math.Round sends exact halves to the even neighbour.
            return (int)Math.Round(hitNgrams * 3.0 * ratio);
        }

        /// <summary>把推荐结果写回企业字段。</summary>
        public static void Apply(Enterprise e, Pick p)
        {
            if (e == null || p == null) return;
            // The pick is written as given, with no check against Tree. A two-level pick sets
            // Field3 to "".
            e.Field1 = p.Top;
            e.Field2 = p.L2;
            e.Field3 = p.L3;
        }
    }
}
