/*
 * Stand-in for the Windows Firewall policy objects that Firewall.cs creates by ProgID, for Mono, which
 * has no COM: FwPolicy2 (the current profiles and the rules) and FWRule, with the members Firewall.cs
 * uses. The rules persist in rules.json in its data folder (CYLAVEL_FIREWALL_DATA, else
 * LocalApplicationData/cylavel/firewall), so every process of the user reads the same rules; a change
 * to a rule in the collection is saved at once, as Windows applies it. All three profiles (domain,
 * private and public) are current.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace HNetCfg
{
    [ProgId("HNetCfg.FwPolicy2")]
    public sealed class FwPolicy2
    {
        private readonly Rules rules = new Rules();

        public int CurrentProfileTypes { get { return 7; } }

        public Rules Rules { get { return rules; } }
    }

    // The rules as they stand in the file when the policy was made, and as this collection changes them.
    public sealed class Rules : IEnumerable
    {
        private readonly string store = Path.Combine(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("CYLAVEL_FIREWALL_DATA"))
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "cylavel", "firewall")
            : Path.GetFullPath(Environment.GetEnvironmentVariable("CYLAVEL_FIREWALL_DATA")), "rules.json");
        private readonly List<FWRule> list;

        internal Rules()
        {
            list = File.Exists(store) ? new JavaScriptSerializer().Deserialize<List<FWRule>>(File.ReadAllText(store)) : new List<FWRule>();
            foreach (FWRule rule in list) rule.Owner = this;
        }

        public void Add(FWRule rule)
        {
            rule.Owner = this;
            list.Add(rule);
            Save();
        }

        // The first rule of that name; Windows, too, fails for a name it does not hold.
        public FWRule Item(string name)
        {
            FWRule rule = list.Find(r => r.Name == name);
            if (rule == null) throw new FileNotFoundException("There is no firewall rule named " + name + ".");
            return rule;
        }

        // Like Item, the first rule of that name.
        public void Remove(string name)
        {
            int index = list.FindIndex(r => r.Name == name);
            if (index < 0) return;
            list.RemoveAt(index);
            Save();
        }

        public IEnumerator GetEnumerator()
        {
            return list.GetEnumerator();
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(store));
            File.WriteAllText(store, new JavaScriptSerializer().Serialize(list));
        }
    }

    [ProgId("HNetCfg.FWRule")]
    public sealed class FWRule
    {
        private string name, description, applicationName, interfaceTypes;
        private int protocol, direction, action, profiles;
        private bool enabled;

        // The collection that holds the rule, once it was added or read; it saves every change.
        internal Rules Owner;

        public string Name { get { return name; } set { name = value; Changed(); } }
        public string Description { get { return description; } set { description = value; Changed(); } }
        public string ApplicationName { get { return applicationName; } set { applicationName = value; Changed(); } }
        public int Protocol { get { return protocol; } set { protocol = value; Changed(); } }
        public int Direction { get { return direction; } set { direction = value; Changed(); } }
        public int Action { get { return action; } set { action = value; Changed(); } }
        public int Profiles { get { return profiles; } set { profiles = value; Changed(); } }
        public string InterfaceTypes { get { return interfaceTypes; } set { interfaceTypes = value; Changed(); } }
        public bool Enabled { get { return enabled; } set { enabled = value; Changed(); } }

        private void Changed()
        {
            if (Owner != null) Owner.Save();
        }
    }
}
