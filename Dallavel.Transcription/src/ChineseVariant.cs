namespace Dallavel.Transcription;

/// <summary>
/// Puts Chinese text in the script asked for: Simplified for "zh" (or for Chinese detected when the
/// language was left automatic), Traditional for "zh-Hant". Other text is returned unchanged.
/// Character by character over the common characters whose forms differ.
/// </summary>
public static class ChineseVariant
{
    const string Traditional =
        "們這個來說時會為對國學過還後發開現問題動點經東樣進實長關體當無與話員機電種間業產將應見從頭條兩錢買賣讓聽覺認識議論記設計較處務報場裡麼嗎沒讀寫語詞門聞車軍運連邊達遠選錯鐘陽際隊難雲頁預顯風飛飯館馬驗髮鬧魚鳥麥黃齊齒龍萬絲嚴豐臨麗舉義樂習書亂爭於虧亞親億僅倉價眾優傳傷倫偉側備債傾僱兒黨內況幾憑劃則剛創劇勞勢區醫華協單衛歷廠廳縣參雙變號嚇啟喚團園圍圖圓聖壞塊堅壇壓夠夢奪奮媽婦嬰寶寧審尋導層屬歲島嶺幣師帳帶幫幹廣庫廢張彈強歸錄徹憶懷態慣憂戰戲戶撲執擴掃揚換擁擊擔據擇攝擺搖數斷曉曆極構槍標樹橋檢歡殺氣漢湯溝滿濟灣滅燈災煙熱營爺牆獨獲環畫療盤監確碼禮離積穩窮競筆節範築簡糧紀約紅級紙純練組細終結給絕統維綜綠線編緣總織繼續網罰羅聯聲職腦腳臉興舊艦藝蘇藥蟲術補裝製複規視覽觀觸訂訊討訓託許訪證評試誠誤請調談謝護譯貝負財責貨質購費資賽趕趙躍軟輕載輸轉辦農違適遲遺鄉鄰釋針銀鋼鍵鎮閉閱陣陰陳陸隨險隱雖雜雞靜響頂項順須領頻願類顧養驅騎驚鬥鮮齡鐵盡蓋壯復歐臺檔並嘆鏡週";
    const string Simplified =
        "们这个来说时会为对国学过还后发开现问题动点经东样进实长关体当无与话员机电种间业产将应见从头条两钱买卖让听觉认识议论记设计较处务报场里么吗没读写语词门闻车军运连边达远选错钟阳际队难云页预显风飞饭馆马验发闹鱼鸟麦黄齐齿龙万丝严丰临丽举义乐习书乱争于亏亚亲亿仅仓价众优传伤伦伟侧备债倾雇儿党内况几凭划则刚创剧劳势区医华协单卫历厂厅县参双变号吓启唤团园围图圆圣坏块坚坛压够梦夺奋妈妇婴宝宁审寻导层属岁岛岭币师帐带帮干广库废张弹强归录彻忆怀态惯忧战戏户扑执扩扫扬换拥击担据择摄摆摇数断晓历极构枪标树桥检欢杀气汉汤沟满济湾灭灯灾烟热营爷墙独获环画疗盘监确码礼离积稳穷竞笔节范筑简粮纪约红级纸纯练组细终结给绝统维综绿线编缘总织继续网罚罗联声职脑脚脸兴旧舰艺苏药虫术补装制复规视览观触订讯讨训托许访证评试诚误请调谈谢护译贝负财责货质购费资赛赶赵跃软轻载输转办农违适迟遗乡邻释针银钢键镇闭阅阵阴陈陆随险隐虽杂鸡静响顶项顺须领频愿类顾养驱骑惊斗鲜龄铁尽盖壮复欧台档并叹镜周";
    /// <summary>Simplified forms that also stand as Traditional characters of their own, so they are left alone.</summary>
    const string Ambiguous = "干台里后周于几斗丰制复发历云范";

    static readonly Dictionary<char, char> ToSimplified = new();
    static readonly Dictionary<char, char> ToTraditional = new();

    static ChineseVariant()
    {
        for (var i = 0; i < Traditional.Length; i++)
        {
            ToSimplified[Traditional[i]] = Simplified[i];
            if (!Ambiguous.Contains(Simplified[i])) ToTraditional.TryAdd(Simplified[i], Traditional[i]);
        }
    }

    public static string Normalize(string text, string? language = null, string? detectedLanguage = null)
    {
        if (string.IsNullOrEmpty(text)) return text;
        var asked = string.IsNullOrWhiteSpace(language) || language == "auto" ? null : language;
        if (string.Equals(asked, "zh-Hant", StringComparison.OrdinalIgnoreCase)) return Map(text, ToTraditional);
        var chinese = asked ?? detectedLanguage;
        return chinese != null && (chinese.Equals("zh", StringComparison.OrdinalIgnoreCase)
                                   || chinese.StartsWith("zh-", StringComparison.OrdinalIgnoreCase)
                                   || chinese.Equals("chinese", StringComparison.OrdinalIgnoreCase))
            ? Map(text, ToSimplified)
            : text;
    }

    static string Map(string text, Dictionary<char, char> table) =>
        string.Create(text.Length, (text, table), static (span, state) =>
        {
            for (var i = 0; i < span.Length; i++)
                span[i] = state.table.TryGetValue(state.text[i], out var c) ? c : state.text[i];
        });
}
