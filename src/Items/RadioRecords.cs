/*
 * Stores the emergency radio's records in playing order, each with its clip, title and performer.
 * Lengths turns them into an array of clip lengths in seconds, where entry i describes records[i].
 */
using UnityEngine;

namespace Husk.Items
{
    /// <summary>
    /// The records the emergency radio broadcasts, in playing order, with what each one is.
    /// </summary>
    [CreateAssetMenu(menuName = "HUSK/Radio Records", fileName = "RadioRecords")]
    public class RadioRecords : ScriptableObject
    {
        [Tooltip("Played one after another, round and round, as a live station.")]
        public Record[] records = new Record[0];

        public float[] Lengths()
        {
            var lengths = new float[records.Length];
            for (int i = 0; i < records.Length; i++)
            {
                // A null slot or missing clip gives 0 instead of being skipped, so the indices
                // stay aligned; RadioDial.Locate never lands on a zero-length entry.
                lengths[i] = records[i] != null && records[i].clip != null ? records[i].clip.length : 0f;
            }
            return lengths;
        }

        [System.Serializable]
        public class Record
        {
            public AudioClip clip;

            [Tooltip("What the radio shows, for example \"Whispering (1920)\".")]
            public string title;

            [Tooltip("Who plays and sings it.")]
            public string performer;
        }
    }
}
