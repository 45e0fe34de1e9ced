/*
 * Rs485 holds no state, and its constructor does nothing.
 */
namespace Plant
{
    class Rs485
    {
        public Rs485()
        {
            
        }
    }
}
