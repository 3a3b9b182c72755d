/*
 * Holds a list of jobs and records the most recently constructed instance in the static inst
 * field.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Assets.Code;

namespace Assets.Code
{
    class BuilderManager
    {
        List<Job> jobs;
        public static BuilderManager inst;
        public BuilderManager(){
            inst = this;
        }
    }
}
