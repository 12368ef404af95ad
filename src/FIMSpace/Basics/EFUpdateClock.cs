/*
 * Lists Unity's three update callbacks, Update, LateUpdate and FixedUpdate, as selectable values.
 */
using UnityEngine;


namespace FIMSpace.Basics
{
    public enum EFUpdateClock { Update, LateUpdate, FixedUpdate }
}
