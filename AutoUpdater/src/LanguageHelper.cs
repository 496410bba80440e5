/*
 * Switches the UI language by reordering WPF merged resource dictionaries and looks up localized
 * strings. SwitchLanguage records the chosen name in the static Language field, which
 * GetLanguageText then uses to choose its dictionary.
 */
using System;

using System.Collections.Generic;
using System.Linq;

using System.Windows;

namespace AutoUpdater
{
    public class LanguageHelper
    {
        /// <summary>
        /// Turned into a path by GetLanguageText, e.g. "en_US" gives "Language/en_US.xaml"; it is
        /// only set after a successful switch.
        /// </summary>
        public static string Language = "zh_CN";//初始语言为中文
        public static string SwitchLanguage(string langName)
        {
            try
            {
                List<ResourceDictionary> dictList = new List<ResourceDictionary>();
                foreach (var dict in Application.Current.Resources.MergedDictionaries)
                {
                    dictList.Add(dict);
                }

                //需要切换的目标语言文件
                string currentLanguage = "Language/" + langName + ".xaml";

                //查找需要替换的资源字典
                ResourceDictionary languageDictionary = dictList.FirstOrDefault(d =>
                    d.Source?.OriginalString.Equals(currentLanguage) ?? false);
                // Removing and re-adding moves the matching dictionary to the end of the merged
                // list, and WPF searches merged dictionaries from last to first, so its keys now
                // win over other language files.
                Application.Current.Resources.MergedDictionaries.Remove(languageDictionary);
                //加载新的资源 
                Application.Current.Resources.MergedDictionaries.Add(languageDictionary);
                Language = langName;
                return null;
            }
            catch (Exception ex)
            {
                // On failure the message is returned and Language keeps its old value; a null
                // return means success.
                return ex.Message;
            }
        }

        /// <summary>
        /// 根据key获取对应的value值，若不存在则返回空字符串
        /// </summary>
        /// <param name="key">key</param>
        /// <returns>value</returns>
        public static string GetLanguageText(string key)
        {
            var dictList = Application.Current.Resources.MergedDictionaries;
            // Stays empty if no merged dictionary matches the current language, so every key then
            // yields "".
            var dict = new ResourceDictionary();
            foreach (var ls in dictList)
            {
                string lsStr = ls.Source.ToString();
                if (lsStr == ("Language/" + Language + ".xaml"))
                {
                    dict = ls;
                    break;
                }
            }

            //语言值存在则转换显示
            if (dict.Contains(key))
            {
                return dict[key].ToString();
            }
            else
            {
                return "";
            }
        }
    }
}
