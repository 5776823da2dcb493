using Galvitia.State;
using Galvitia.State.Data;
using Galvitia.State.Enum;
using GalbeLix.State;
using GalbeLix.State.Enum;
using GalbeLix.State.SubState;

namespace GalbeLix.Actor
{
}
