/*
 * Finds the field-level differences between two versions of an object and decides from property
 * attributes whether the change should be journaled, audited or signed off. Fill runs a deep
 * comparison and keeps differences whose name is not on a fixed exclusion list. It stores the
 * first old/new pair for each name, then sets the three flags from the changed names. The flags
 * start false and are only ever set to true.
 */
using KellermanSoftware.CompareNetObjects;
using ALDANIX.Business.Entity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ALDANIX.Repository.quaroMex
{
    public class UpdateInfo
    {
        public Dictionary<string, OldVsNewInfo> Updates { get; set; } = new Dictionary<string, OldVsNewInfo>();

        public static UpdateInfo Fill<T>(T oldItem, T newItem)
        {
            UpdateInfo u = new UpdateInfo();
            CompareLogic cl = new CompareLogic();

            // At most 500 differences are collected. Unknown object types are skipped, and members
            // named Trends or CorrectionFields are not compared.
            cl.Config.MaxDifferences = 500;    
            cl.Config.IgnoreUnknownObjectTypes = true;
            cl.Config.MembersToIgnore = new List<string> { "Trends" };
            cl.Config.MembersToIgnore.Add("CorrectionFields");
            

            var compareResult = cl.Compare(oldItem, newItem);
            foreach (var diff in compareResult.Differences)
            {

                if (u.CheckIfPropertyIsQualified(diff.PropertyName))
                    u.AddAChange(diff.PropertyName, diff.Object1Value, diff.Object2Value);
            }

            u.CheckAttributes<T>();
            return u;
        }

        public bool CanJournal { get; set; }

        public  bool CanRecordAudit { get; set; }

        public bool HasSignOffAudit { get; set; }

        private void CheckAttributes<T>()
        {
            var infos = typeof(T).GetProperties();

            var filteredOutProps = infos.Where(p => Attribute.IsDefined(p, typeof(NoJournal)))
                .Select(x => x.Name);


            var auditableJournalProps = infos.Where(p => Attribute.IsDefined(p, typeof(Auditable)));


            var auditableProps = auditableJournalProps.Select(x => x.Name);

            // CanJournal is set once any changed name is not a NoJournal property; names that
            // match no property at all also count. CanRecordAudit is set for any change to an
            // Auditable property, and HasSignOffAudit is set when that attribute requires
            // approval.
            foreach (var name in Updates.Keys)
            {
                if (!filteredOutProps.Contains(name))
                {
                    CanJournal = true;
                }
                if (auditableProps.Contains(name))
                {
                    CanRecordAudit = true;

                    var auditInfo = auditableJournalProps.First(x => x.Name == name).GetCustomAttribute<Auditable>();
                    if (auditInfo != null && auditInfo.RequireApproval)
                    {
                        HasSignOffAudit = true;
                    }


                }
            }
        }

        private void AddAChange(string fieldName, object oldValue, object newValue)
        {
            OldVsNewInfo ov = new OldVsNewInfo();
            ov.FieldName = fieldName;
            ov.OldValue = oldValue;
            ov.NewValue = newValue;
            // When a name repeats, the first recorded pair is kept.
            if(!Updates.ContainsKey(fieldName))
                Updates.Add(fieldName,ov);
            
        }

        private bool CheckIfPropertyIsQualified(string propertyName)
        {
            // Identity, error and bookkeeping fields are left out. For example, a change to Stamp
            // alone leaves Updates empty and all three flags false.
            switch (propertyName)
            {
                
                case "Key":
                case "ClientKey":
                case "Errors":
                case "Prefix":
                case "KeyEncoded":
                case "Stamp":
                case "CreationDate":
                case "HasErrors":
                case "IsDirty":

                    return false;
                default:
                    return true;
            }
        }
    }

    public class OldVsNewInfo
    {
        public Object OldValue { get; set;}

        public Object NewValue { get; set;}

        public string FieldName { get; set; }
    }
}
