/*
 * Carries a SKU name with the school year and an optional term.
 */
namespace ELROLIN.Common.Base.Models.Dtos.PurRetDeadline
{
    public class PurRetDeadlineSkuInfoDto
    {
        public string? sku_name { get; set; }
        public string? school_year { get; set; }
        public int? school_term { get; set; }
    }
}
