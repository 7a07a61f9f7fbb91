namespace zentenix.activedirectory.Containers
{
    /// <summary>
    /// Domain Container Data Structure
    /// </summary>
    public class DomainAdditional : DomainContainer
    {

    }
}
