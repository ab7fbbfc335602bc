/*
 * Holds spring and autumn start and exam dates as strings, so parsing them falls to the caller.
 */
namespace ELROLIN.Common.Base.Models.Dtos.PurRetDeadline
{
    public class ReturnDeadLineSkuConfigTimeDto
    {
        public string? spring_start_date { get; set; }
        public string? spring_exam_date { get; set; }
        public string? autumn_start_date { get; set; }
        public string? autumn_exam_date { get; set; }
    }
}
