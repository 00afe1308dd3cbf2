/*
 * Collects danmu text keyed by ID, loading it in pages from DanmuRet and ignoring any ID already
 * stored.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace Rain {
    public class DanmuManager {
        public Dictionary<int, string> DanmuCollection;

        public DanmuManager() {
            DanmuCollection = new Dictionary<int, string>();
        }

        public List<KeyValuePair<int, string>> DanmuList => DanmuCollection.ToList();

        public void GetDanmuList() {
            DanmuCollection.Clear();
            DanmuRet ret = new DanmuRet();
            // Paging starts from int.MaxValue in pages of 10, and each next page starts from the
            // last ID of the previous one.
            int idBegin = int.MaxValue;
            int num = 10;
            while (num > 0) {
                var retList = ret.GetDanmuList(idBegin, num);
                if (retList.Count > 0) {
                    foreach (var item in retList) {
                        AddDanmu(item.ID, item.Message);
                    }
                    idBegin = retList[retList.Count - 1].ID;
                    // Shrinks the page to the remaining count; the loop ends when Rest_num reaches
                    // zero or a page comes back empty.
                    if (ret.Rest_num < num) {
                        num = ret.Rest_num;
                    }
                } else {
                    num = 0;
                }
            }
        }

        public bool AddDanmu(int id, string text) {
            // A duplicate ID is rejected with false, and the first text is kept.
            if (!DanmuCollection.ContainsKey(id)) {
                DanmuCollection.Add(id, text);
                return true;
            }
            else
                return false;
        }
    }
}
