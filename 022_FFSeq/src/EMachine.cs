namespace FFSeq {
	/// <summary>Machines FFSeq tools stitch cuts for, by machine Id. The Connex500 is a fibre laser, so its
	/// Id lies in the laser family (thousands digits 30).</summary>
	enum EMachine {
		Connex500 = 130500,
	}
}
