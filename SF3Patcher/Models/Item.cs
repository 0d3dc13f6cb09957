/*
 * Plain data model holding an item's id, text and description strings.
 */
namespace SF3Patcher.Models
{
    public class Item
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public string Description { get; set; }
    }
}
