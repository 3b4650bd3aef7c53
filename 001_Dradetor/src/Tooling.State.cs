namespace Dradetor
{
    public abstract partial class Tooling
    {
        /// <summary>
        /// Changes the state on the server when the stored state still equals from (the current
        /// state by default); the local fields change only after that succeeds.
        /// </summary>
        public virtual bool SetState(S to, E error = E.Undef, S from = (S)(-1))
        {
            if (from == (S)(-1))
                from = StateID;
            if (!DB.SetStateFrom(ID, from, to, error, P.Tooling))
                return false;
            if (error == E.Undef)
                error = E.Null;
            ErrorCode = error;
            StateID = to;
            return true;
        }
    }
}
