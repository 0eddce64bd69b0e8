/*
 * Holds a distribution list: its name and its members, each a display name with an e-mail address;
 * Members starts as an empty list.
 */
using System;
using System.Collections.Generic;

namespace TORTEZA.SysMessagingItems
{
    [Serializable]
    public class DistListItem : GenericMessageItem
    {
        public DistListID DistList_ID = new DistListID();
        public string DLName;
        public List<DistListEntry> Members = new List<DistListEntry>();
    }

    [Serializable]
    public class DistListEntry
    {
        public string Name;
        public string EmailID;
    }
}
