/*
 * Caches the first dictionary loaded for each Source Uri in a static map; later instances with the
 * same Uri merge that cached dictionary instead of loading the resource again.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace CoreLibraries.Controls
{
    public class SharedResourceDictionary : ResourceDictionary
    {
        public static Dictionary<Uri, ResourceDictionary> sharedDictionaries = new Dictionary<Uri, ResourceDictionary>();

        private Uri sourceUri;
        public new Uri Source
        {
            get { return sourceUri; }
            set
            {
                sourceUri = value;

                // A null Uri makes ContainsKey throw ArgumentNullException.
                if (!sharedDictionaries.ContainsKey(value))
                {
                    base.Source = value;
                    sharedDictionaries.Add(value, this);
                }
                else
                    MergedDictionaries.Add(sharedDictionaries[value]);
            }
        }
    }
}
