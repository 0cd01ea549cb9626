/*
 * Plain data holder that carries only an identifier string, id.
 */
using Peltetix.SRRW.Engine;

namespace Peltetix.SRRW
{
    public class GameElementData
    {
        public string id;
    }
}
