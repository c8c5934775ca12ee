/*
 * Entity Framework mapping for the VbaReferences table, one row per VBA usage found in a document
 * and tied to it by DocumentId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Microsoft.Office.AppCompat.Ready365Client.Report.Sql.Model
{
    [Table("VbaReferences")]
    public class VbaReferenceDao
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long Id { get; set; }

        public long DocumentId { get; set; }
        /// <summary>
        /// Indexed columns are capped at 255 characters so they fit as index keys; IX_VbaReferences
        /// orders them LineNumber, Module, Guideline, Type, Member.
        /// </summary>
        [StringLength(255)]
        [Index("IX_VbaReferences", 3)]
        public string Guideline { get; set; }
        [StringLength(255)]
        [Index("IX_VbaReferences", 2)]
        public string Module { get; set; }
        [StringLength(255)]
        [Index("IX_VbaReferences", 1)]
        public string LineNumber { get; set; }
        [StringLength(255)]
        [Index("IX_VbaReferences", 4)]
        public string Type { get; set; }
        [StringLength(255)]
        [Index("IX_VbaReferences", 5)]
        public string Member { get; set; }
        public string Statement { get; set; }
    }
}
