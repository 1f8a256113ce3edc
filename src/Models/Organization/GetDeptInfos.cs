/*
 * Holds a department node's id, parent id and name, with ImageIndex set to 1 by the constructor.
 */
namespace NSEC.Core.Models.Organization
{
    public class GetDeptInfos
    {
        public GetDeptInfos()
        {
            this.ImageIndex = 1;
        }

        public string Id { get; set; }
        public string Parent { get; set; }
        public string Name { get; set; }
        public int ImageIndex { get; set; }
    }
}
