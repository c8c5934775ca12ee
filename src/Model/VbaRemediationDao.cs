/*
 * Entity Framework mapping for the VbaRemediations table, one row per VBA remediation entry for a
 * module line, tied to its document by DocumentId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Microsoft.Office.AppCompat.Ready365Client.Report.Sql.Model
{
    [Table("VbaRemediations")]
    public class VbaRemediationDao
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long Id { get; set; }

        public long DocumentId { get; set; }
        [StringLength(255)]
        [Index("IX_VbaRemediations", 1)]
        public string ModuleName { get; set; }
        [StringLength(255)]
        [Index("IX_VbaRemediations", 2)]
        public string Category { get; set; }
        /// <summary>
        /// Line is an int, unlike the string LineNumber in VbaReferences, and is the third key of
        /// IX_VbaRemediations after ModuleName and Category.
        /// </summary>
        [Index("IX_VbaRemediations", 3)]
        public int Line { get; set; }
        public string OriginalCode { get; set; }

        [StringLength(1024)]
        public string ChangeInfo { get; set; }
    }
}
