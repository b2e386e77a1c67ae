namespace SLGraphScheduler
{
}
