namespace VELRITOR.Service
{
}
