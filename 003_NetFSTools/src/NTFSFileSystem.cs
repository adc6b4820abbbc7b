namespace NetFSTools
{
}
