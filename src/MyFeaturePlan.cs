/*
 * Mutable record of one feature's name, requested action, current state and selectable-feature
 * state, with no logic of its own.
 */
using System;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Intel.My.Bootstrapper.UX
{
    public class MyFeaturePlan
    {
        public MyFeaturePlan()
        {
        }

        public string Name { get; set; }

        public FeatureAction Action { get; set; }

        public FeatureState State { get; set; }

        public SelectableFeature SelectableFeatureState { get; set; }
    }
}
