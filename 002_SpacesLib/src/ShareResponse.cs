/*
 * Deserialized share summaries plus display properties computed from them: dates, links, recipient
 * and file summaries, and expiry text derived from the nested space, sender, recipients and files.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using SpacesLib.Utilities;
#pragma warning disable 0649

namespace SpacesLib
{
    public class ShareResponse
    {
        public List<Share> sent { get; set; }
        public List<Share> received { get; set; }

        public class Share
        {
            public Space space { get; set; }
            public bool hasAccessCode { get; set; }
            public int downloads { get; set; }
            public int views { get; set; }
            public List<string> recipients { get; set; }
            public List<SpaceFile> files { get; set; }
            public User sender { get; set; }
            public long timeStamp { get; set; }
            
           public DateTime Date { get { return timeStamp.ToDateTime(); } }
           public string Link { get { return Environments.WebUrl + "/receive/" + space.Url; } }
           /// <summary>
           /// String equality with the literal, so a null status simply gives false and case must
           /// match exactly.
           /// </summary>
           public bool IsDeleted { get { return "DELETED" == space.Status; } }

           public string From
           {
               get { return sender != null ? sender.Email : string.Empty; }
           }

           public string Recipients
           {
               get { return recipients != null ? string.Join(", ", recipients) : string.Empty; }
           }

           public string RecipientsSummary
           {
               get
               {
                   // Example: ["ann","bob","cy"] gives "ann + 2 more", while a single recipient is
                   // shown alone.
                   if (recipients == null || recipients.Count == 0)
                       return string.Empty;

                   string s = recipients[0];
                   if (recipients.Count > 1)
                       s += string.Format(" + {0} more", recipients.Count - 1);

                   return s;
               }
           }

           public string Content
           {
               get
               {
                   if (files == null)
                       return string.Empty;

                   // Each file name goes on its own line, in list order.
                   return string.Join("\n", files.Select((f) => f.Name));
               }
           }

           public string ContentSummary
           {
               // One file shows its name; any other count shows the count, so 3 gives "3 Files"
               // and 0 gives "0 Files".
               get { return files.Count == 1 ? files[0].Name : string.Format("{0} Files", files.Count); }
           }

           public string Downloads
           {
               get { return string.Format("{0} downloads", downloads); }
           }

           public string Status
           {
               // ExpiresAt 0 means no expiry and yields "Active"; otherwise a future ExpiresDate
               // gives "Expires" plus the short local date, and a past one gives "Expired".
               get { return space.ExpiresAt == 0 ? "Active" : space.ExpiresDate > DateTime.Now ? string.Format("Expires {0}", space.ExpiresDate.ToShortDateString()) : "Expired"; }
           }

           public string Expires
           {
               // Same zero rule as Status: 0 gives "Never", and any other value gives the short
               // date.
               get { return space.ExpiresAt == 0 ? "Never" : space.ExpiresDate.ToShortDateString(); }
           }

           public bool IsExpired
           {
               // A space with ExpiresAt 0 is never expired; otherwise expiry is judged against the
               // local DateTime.Now.
               get { return (space.ExpiresAt != 0) && (space.ExpiresDate < DateTime.Now); }
           }
           public bool IsNotExpired
           {
               get { return !(IsExpired); }
           }

           public override string ToString()
           {
               // Example: From "x" To "a, b", followed by the space's own string form.
               return string.Format("From \"{0}\" To \"{1}\" {2}", From, Recipients, space);
           }

        }
    }
}
