using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Microsoft.Office.AppCompat.Ready365Client.Report.Sql.Model
{
    /// <summary>
    /// VBA analysis result stored into Readiness report
    /// </summary>
    [Table("VbaAnalysisResult")]
    public class VbaAnalysisResultDao
    {
        /// <summary>
        /// Analysis result successfully created into Readiness report
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long Id { get; set; }

        /// <summary>
        /// Linked document Id
        /// </summary>
        public long DocumentId { get; set; }

        /// <summary>
        /// Analysis guideline
        /// </summary>
        [Index]
        [StringLength(maximumLength: 255)]
        public string Guideline { get; set; }

        /// <summary>
        /// Analysis category
        /// </summary>
        [StringLength(maximumLength: 255)]
        public string Category { get; set; }

        /// <summary>
        /// Code analysis check item ID
        /// </summary>
        [StringLength(maximumLength: 255)]
        public string CheckItemID { get; set; }

        /// <summary>
        /// Analysis code rule name
        /// </summary>
        [StringLength(maximumLength: 255)]
        public string CodeRuleName { get; set; }

        /// <summary>
        /// Analysis description
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Analysis file blocking status (Blocking, DoNotBlock, NeedsInvestigation)
        /// </summary>
        [Index]
        [StringLength(maximumLength: 255)]
        public string FileStatus { get; set; }

        /// <summary>
        /// Determines whether the analysis checks for 64 bit status or not
        /// </summary>
        public bool Is64BitRule { get; set; }

        /// <summary>
        /// List of VBA references violating the analysis
        /// </summary>
        public string References { get; set; }

        /// <summary>
        /// Analysis severity category (Error, Warning, Informational, Pass, Unknown)
        /// </summary>
        [Index]
        [StringLength(maximumLength: 255)]
        public string VBAScanResultCategory { get; set; }

        /// <summary>
        /// Analysis severity
        /// </summary>
        public int Severity { get; set; }

        /// <summary>
        /// List of analysis violations
        /// </summary>
        public ICollection<VbaAnalysisViolationDao> Violations { get; set; }
    }
}
