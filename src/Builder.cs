namespace editorwpf
{
    class Builder
    {
        /// <summary>
        /// Passed as the generators flag of Node.node_all_categories_*, which takes 1 for
        /// generators.
        /// </summary>
        internal enum EnumGeneratorOperator { BUILDER_OPERATOR = 0, BUILDER_GENERATOR = 1 }
    }
}
