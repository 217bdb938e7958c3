/*
 * Declares the base reward record, whose three fields are serialized under the given JSON names,
 * and an empty NoReward subclass; ToString reports the runtime subclass name with those fields.
 */
using Soldedex.json;
using JsonFx.Json;

namespace products.rewards
{
    #region Rewards

    [TypeHinting("name")]
    public abstract class RewardDefinition
    {
         [JsonName("rewardType")] public string RewardType;
         [JsonName("rewardAmount")] public int RewardAmount;
         [JsonName("flavor")] public string Flavor;

        public override string ToString()
        {
            return $"[RewardDefinition] Type {GetType().Name}, RewardType {RewardType}, Amount {RewardAmount}, Flavor {Flavor}";
        }
    }
    #endregion

    public class NoReward : RewardDefinition
    {
    }
}
