using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Microsoft.Office.AppCompat.Ready365Client.Report.Sql.Model
{
    /// <summary>
    /// VBA analysis result violation stored into Readiness report
    /// </summary>
    [Table("VbaAnalysisViolations")]
    public class VbaAnalysisViolationDao
    {
        /// <summary>
        /// Violation ID in Readiness report's database
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long Id { get; set; }

        /// <summary>
        /// Related analysis result ID
        /// </summary>
        public long AnalysisResultId { get; set; }

        /// <summary>
        /// VBA line where the violation occurs
        /// </summary>
        [StringLength(maximumLength: 255)]
        public string Line { get; set; }

        /// <summary>
        /// VBA member where the violation occurs
        /// </summary>
        [StringLength(maximumLength: 255)]
        public string Member { get; set; }

        /// <summary>
        /// VBA module where the violation occurs
        /// </summary>
        [StringLength(maximumLength: 255)]
        public string Module { get; set; }

        /// <summary>
        /// VBA statement violating the Readiness rule
        /// </summary>
        public string Statement { get; set; }

        /// <summary>
        /// Violation type
        /// </summary>
        [StringLength(maximumLength: 50)]
        public string Type { get; set; }
    }
}
