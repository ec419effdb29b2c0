/*
 * Contract that turns one model item into its state representation.
 */
using System.Web;

namespace NORSATEC.Infrastructure
{
    public interface IStateFactory<Model,StateModel>
    {
        StateModel Create(Model item);
    }
}
