// The data export half of the app lives elsewhere; ItemActionImpl names its namespace, and no job
// here needs one of its classes.
namespace WELVANODataExport
{
}
