/*
 * Wraps a single Input as its lowercase body property.
 */
namespace Planning.Generate.Input
{
    public class Total
    {
        public Input body { get; set; }
        public Total(Input body)
        {
            this.body = body;
        }
    }
}
